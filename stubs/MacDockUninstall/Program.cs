/*
 * 替身：代替 MacDock 卸载程序 MacDockUninstall.exe（它不在本仓库里）。删掉安装程序留下的东西：
 * 桌面和开始菜单快捷方式、Run 键里的开机自启值、Uninstall 键，以及自己所在的安装目录。
 * 不带参数时先问一次；/quiet 不问直接删。
 */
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
        bool quiet = args.Any(a => a.Equals("/quiet", StringComparison.OrdinalIgnoreCase));
        if (!quiet && MessageBox.Show("确定要卸载 " + InstallInfo.DisplayName + " 吗？", "MacDock 卸载程序",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return 1;

        if (File.Exists(InstallInfo.DesktopShortcut)) File.Delete(InstallInfo.DesktopShortcut);
        if (Directory.Exists(InstallInfo.StartMenuFolder)) Directory.Delete(InstallInfo.StartMenuFolder, recursive: true);
        using (var run = Registry.CurrentUser.OpenSubKey(InstallInfo.RunKey, writable: true))
            run?.DeleteValue(InstallInfo.RegName, throwOnMissingValue: false);
        Registry.CurrentUser.DeleteSubKeyTree(InstallInfo.UninstallKey, throwOnMissingSubKey: false);
        Directory.Delete(Path.GetDirectoryName(Application.ExecutablePath)!, recursive: true);
        return 0;
    }
}
