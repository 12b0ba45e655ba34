#!/usr/bin/env bash
# Stand-in for the release server and the game: local bare repositories that git serves over its
# file transport, reached through git's url.<base>.insteadOf, and an Arcade/Arcade.exe shell script
# in each release that only prints which version started.
# Usage: stubs/release.sh DIR VERSION; run the launcher with GIT_CONFIG_GLOBAL=DIR/gitconfig.
set -e
mkdir -p "$1"
dir=$(cd "$1" && pwd)
version=$2
for arch in x64 x86; do
    repo="$dir/Arcade.Release.$arch"
    [ -d "$repo" ] || git init -q --bare "$repo"
    work=$(mktemp -d)
    git clone -q "$repo" "$work" 2>/dev/null
    mkdir -p "$work/Arcade"
    printf '#!/bin/sh\necho "Arcade %s started"\n' "$version" > "$work/Arcade/Arcade.exe"
    chmod +x "$work/Arcade/Arcade.exe"
    git -C "$work" add -A
    git -C "$work" -c user.name=release -c user.email=release@localhost commit -q -m "Release $version"
    git -C "$work" push -q origin HEAD
    rm -rf "$work"
done
printf '[url "%s/"]\n\tinsteadOf = https://gitee.com/Nordlicht/\n' "$dir" > "$dir/gitconfig"
