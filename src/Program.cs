/*
 * A console launcher that picks an x64 or x86 folder by operating system bitness, checks that git
 * can be started, then clones the matching release repository into that folder if it is absent or
 * pulls into it if present. Main sets the order: no clone or pull happens until the git check
 * passes, and the program is launched only after the git step exits with code 0. If git is
 * missing, it opens an installer download and exits. Each git call runs on a Task.Run thread and
 * blocks there until the child process exits.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
namespace ArcadeLanding
{
    /// <summary>
    /// Arcade 启动器
    /// </summary>
    internal class Program
    {
        private static async Task Main(string[] args)
        {
            Console.WriteLine();
            Console.WriteLine("Arcade 启动器 by Nordlicht v1.1");
            Console.WriteLine();
            Console.WriteLine("正在启动 Arcade");
            Console.WriteLine("== 本机架构 " + (Environment.Is64BitOperatingSystem ? "x64" : "x86"));
            // DownloadArcade, UpdateArcade and StartArcade repeat this bitness test to rebuild the
            // same path, so all four must change together. The path is resolved against the
            // current working directory.
            string arcadePath = Environment.Is64BitOperatingSystem ? "./Arcade.x64" : "./Arcade.x86";
            Console.WriteLine("== Arcade 相对路径 " + arcadePath);
            Console.WriteLine("== Arcade 完整路径 " + new DirectoryInfo(arcadePath).FullName);
            Console.WriteLine();
            // 检测是否安装了 Git, 若没安装，提示并运行安装程序
            Console.Write("正在检测是否安装 Git for Windows ... ");
            bool isGitFound = await CheckGit();
            Console.WriteLine(isGitFound ? "已安装" : "未安装");
            if (!isGitFound)
            {
                InstallGit();
                return;
            }
            else
            {
                // 若一切顺利，克隆或更新 Arcade
                Console.WriteLine();
                // Only the folder's existence decides between a first clone and a pull.
                if (!Directory.Exists(arcadePath))
                {
                    Console.WriteLine("正在下载 Arcade ... ");
                    Console.WriteLine("== 初次安装耗时将稍长（约100MB），请耐心等候。");
                    int code = await DownloadArcade();
                    // The "X" format prints the exit code in hexadecimal, so an exit code of 128
                    // shows as 0x80.
                    Console.WriteLine("== 下载过程结束，结束代码 0x" + code.ToString("X"));
                    if (code != 0)
                    {
                        Console.WriteLine("== 下载过程可能发生错误。");
                        // A failed clone may already have created the folder. Removing it sends
                        // the next run down the clone path again instead of pulling into an
                        // incomplete checkout.
                        if (Directory.Exists(arcadePath))
                        {
                            Directory.Delete(arcadePath, true);
                        }
                        // Waits for Enter so the error stays readable before the process exits.
                        Console.ReadLine();
                        return;
                    }
                }
                else
                {
                    Console.WriteLine("正在更新 Arcade ... ");
                    int code = await UpdateArcade();
                    Console.WriteLine("== 更新过程结束，结束代码 0x" + code.ToString("X"));
                    if (code != 0)
                    {
                        Console.WriteLine("== 更新过程可能发生错误。");
                        Console.ReadLine();
                        return;
                    }
                }
            }
            // 成功下载并更新后，启动 Arcade ，并告知用户如何升级 
            Console.WriteLine(new string('=', Console.WindowWidth - 1));
            Console.WriteLine("如发生错误，请删除" + arcadePath + "文件夹后重试运行");
            Console.WriteLine("或登录https://www.nordlicht.example获取更新的启动器");
            Console.WriteLine(new string('=', Console.WindowWidth - 1));
            Console.WriteLine();
            Console.WriteLine("正在启动 Arcade ... ");
            StartArcade();
            // Process.Start does not wait for the launched program, so this delay only keeps the
            // launcher's output visible for three seconds.
            await Task.Delay(3000);
        }
        private static async Task<bool> CheckGit()
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Without the shell, Process.Start throws Win32Exception when no "git"
                    // executable can be found, and that maps to false. Only a successful start
                    // matters, so the process is not waited on. Other exception types are not
                    // caught.
                    var gitProcess = Process.Start(new ProcessStartInfo("git")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true
                    });
                    gitProcess.Dispose();
                    return true;
                }
                catch (Win32Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Picks the 64- or 32-bit installer by OS bitness and hands its address to Process.Start.
        /// Main returns right after, so the launcher must be run again once git is installed.
        /// </summary>
        private static void InstallGit()
        {
            Console.WriteLine("== 请下载并安装 Git for Windows");
            Process.Start("https://npm.taobao.org/mirrors/git-for-windows/v2.23.0.windows.1/Git-2.23.0-" + (Environment.Is64BitOperatingSystem ? "64" : "32") + "-bit.exe"); // 在淘宝上
        }

        private static async Task<int> DownloadArcade()
        {
            return await Task.Run(() =>
            {
                string gitRepoAddr = "https://gitee.com/Nordlicht/Arcade.Release." +
                                     (Environment.Is64BitOperatingSystem ? "x64" : "x86");
                Console.WriteLine("== 远程仓库地址 " + gitRepoAddr);
                Console.WriteLine(new string('=', Console.WindowWidth - 1));
                string arcadePath = Environment.Is64BitOperatingSystem ? "./Arcade.x64" : "./Arcade.x86";
                // With UseShellExecute false, git writes into this console between the two rules.
                // ExitCode is read after WaitForExit and before disposal.
                using (Process p = Process.Start(new ProcessStartInfo("git", "clone " + gitRepoAddr + " " + arcadePath) { UseShellExecute = false }))
                {
                    p.WaitForExit();
                    Console.WriteLine(new string('=', Console.WindowWidth - 1));
                    return p.ExitCode;
                }
            });
        }

        private static async Task<int> UpdateArcade()
        {
            return await Task.Run(() =>
            {
                Console.WriteLine(new string('=', Console.WindowWidth - 1));
                // WorkingDirectory points git at the existing checkout's full path.
                Process p = Process.Start(new ProcessStartInfo("git", "pull --allow-unrelated-histories")
                {
                    WorkingDirectory = new DirectoryInfo(Environment.Is64BitOperatingSystem ? "./Arcade.x64" : "./Arcade.x86").FullName,
                    UseShellExecute = false
                });
                p.WaitForExit();
                Console.WriteLine(new string('=', Console.WindowWidth - 1));
                return p.ExitCode;
            });
        }

        private static void StartArcade()
        {
            string arcadePath = Environment.Is64BitOperatingSystem ? "./Arcade.x64" : "./Arcade.x86";
            arcadePath += "/Arcade/Arcade.exe";
            // DirectoryInfo here only turns the relative executable path into a full path.
            arcadePath = new DirectoryInfo(arcadePath).FullName;
            Console.WriteLine("== 启动路径 " + arcadePath);
            try
            {
                Process.Start(arcadePath);
            }
            catch (Win32Exception e)
            {
                Console.WriteLine("== 未能启动 Arcade");
                Console.WriteLine(e.ToString());
            }
        }
    }
}
