#!/usr/bin/env bash
# Runs the built launcher once a job, in a terminal given by script, against stubs/release.sh.
set -u
# Mono writes the launcher's Chinese text as UTF-8 only under a UTF-8 locale.
export LC_ALL=C.UTF-8
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src" -nologo -v q || exit 1
exe=$root/src/bin/Debug/net48/ArcadeLanding.exe
mono=$(command -v mono)
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
passed=0 failed=0

# launch DIR GITCONFIG [PATH]: one run in DIR with Enter fed on stdin; what it printed goes to DIR.log
launch() {
    mkdir -p "$1"
    (cd "$1" && echo | GIT_CONFIG_GLOBAL=$2 script -qec "stty cols 100 rows 30; PATH=${3:-$PATH} $mono $exe" /dev/null > "$1.log" 2>&1)
}
# result NAME: counts the case by the status of the checks run just before it
result() {
    if [ $? = 0 ]; then echo "ok   $1"; passed=$((passed + 1)); else echo "FAIL $1"; failed=$((failed + 1)); fi
}

cfg=$tmp/release/gitconfig
"$root/stubs/release.sh" "$tmp/release" 1.0
launch "$tmp/install" "$cfg"
grep -q '下载过程结束，结束代码 0x0' "$tmp/install.log" && grep -q 'Arcade 1.0 started' "$tmp/install.log" &&
    grep -q 'Arcade 1.0' "$tmp/install/Arcade.x64/Arcade/Arcade.exe"
result "install and launch"

"$root/stubs/release.sh" "$tmp/release" 2.0
launch "$tmp/install" "$cfg"
grep -q '更新过程结束，结束代码 0x0' "$tmp/install.log" && grep -q 'Arcade 2.0 started' "$tmp/install.log" &&
    grep -q 'Arcade 2.0' "$tmp/install/Arcade.x64/Arcade/Arcade.exe"
result "update"

launch "$tmp/nogit" "$cfg" /nonexistent
grep -q '未安装' "$tmp/nogit.log" && grep -q '请下载并安装 Git for Windows' "$tmp/nogit.log" && [ ! -e "$tmp/nogit/Arcade.x64" ]
result "git missing"

mkdir "$tmp/hooks" && printf '#!/bin/sh\nexit 1\n' > "$tmp/hooks/post-checkout" && chmod +x "$tmp/hooks/post-checkout"
printf '[include]\n\tpath = %s\n[core]\n\thooksPath = %s\n' "$cfg" "$tmp/hooks" > "$tmp/hooks.cfg"
launch "$tmp/badclone" "$tmp/hooks.cfg"
grep -q '结束代码 0x[1-9A-F]' "$tmp/badclone.log" && grep -q '下载过程可能发生错误' "$tmp/badclone.log" &&
    [ ! -e "$tmp/badclone/Arcade.x64" ] && ! grep -q '启动路径' "$tmp/badclone.log"
result "failed install"

cp -r "$tmp/install" "$tmp/noexe" && rm "$tmp/noexe/Arcade.x64/Arcade/Arcade.exe"
launch "$tmp/noexe" "$cfg"
grep -q '== 未能启动 Arcade' "$tmp/noexe.log"
result "launch failure"

rm -rf "$tmp/release/Arcade.Release.x64"
launch "$tmp/install" "$cfg"
grep -q '更新过程可能发生错误' "$tmp/install.log" && ! grep -q '启动路径' "$tmp/install.log"
result "failed update"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
