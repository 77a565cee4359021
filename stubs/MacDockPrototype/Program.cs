/*
 * 替身：代替 MacDock 主程序 MacDockPrototype.exe（它不在本仓库里）。只做安装程序用到的部分：
 * --install-autostart 在 HKCU 的 Run 键写入自己带引号的路径，--remove-autostart 删掉这个值，两者都以 0 退出；
 * 不带参数时开一个普通窗口直到被关闭，让“检测正在运行”和“安装前关闭”有真东西可找、可关。
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MacDockSetup;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Contains("--install-autostart"))
        {
            using var key = Registry.CurrentUser.CreateSubKey(InstallInfo.RunKey);
            key.SetValue(InstallInfo.RegName, "\"" + Application.ExecutablePath + "\"");
            return 0;
        }
        if (args.Contains("--remove-autostart"))
        {
            using var key = Registry.CurrentUser.OpenSubKey(InstallInfo.RunKey, writable: true);
            key?.DeleteValue(InstallInfo.RegName, throwOnMissingValue: false);
            return 0;
        }
        // Mono 下进程名取自运行时文件（mono-sgen），安装程序按 MacDockPrototype 找不到它：
        // 把运行时复制成安装目录里同名的文件，再用它重新启动自己。Windows 上进程名本来就对，不走这里。
        using var self = Process.GetCurrentProcess();
        if (Path.GetFileNameWithoutExtension(self.MainModule!.FileName) != InstallInfo.ProcessName)
        {
            var runtime = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath)!, InstallInfo.ProcessName);
            if (!File.Exists(runtime)) File.Copy(self.MainModule.FileName, runtime);
            Process.Start(new ProcessStartInfo(runtime, "\"" + Application.ExecutablePath + "\"") { UseShellExecute = false });
            return 0;
        }
        Application.Run(new Form { Text = InstallInfo.DisplayName });
        return 0;
    }
}
