/*
 * Chooses between a windowless install driven by command-line flags and the windowed setup. Silent
 * mode appends timestamped lines to a setup log under LocalAppData, runs the installer with
 * default options plus an optional folder, can start the installed program afterwards, and returns
 * 0 or 1 as the exit code; the windowed path returns 0 once the window closes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MacDockSetup;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Any of --silent, /S or /silent, in any letter case and at any position, selects silent
        // mode.
        bool silent = args.Any(a =>
            a.Equals("--silent", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("/S", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("/silent", StringComparison.OrdinalIgnoreCase));

        if (silent)
        {
            var logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MacDockPrototype", "setup.log");
            // Swallows every error, so an unwritable log never changes the exit code.
            void LogLine(string s)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                    File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss.fff} {s}{Environment.NewLine}");
                }
                catch { /* logging must not break install */ }
            }
            try
            {
                var opt = new Installer.Options();
                string? dir = ArgValue(args, "--dir");
                if (!string.IsNullOrWhiteSpace(dir)) opt.Dir = dir!;
                LogLine("start dir=" + opt.Dir + " args=" + string.Join(' ', args));
                // No progress callback is passed, so only log lines reach the file.
                Installer.Run(opt, LogLine);
                LogLine("install ok, version=" + InstallInfo.Version);
                // --launch：静默装完顺手把 MacDock 拉起来，让“安装后无感切换”脚本能一条命令走完
                if (args.Any(a => a.Equals("--launch", StringComparison.OrdinalIgnoreCase)))
                {
                    var mainExe = Path.Combine(opt.Dir, InstallInfo.ExeName);
                    if (File.Exists(mainExe))
                    {
                        try { Process.Start(new ProcessStartInfo(mainExe) { UseShellExecute = true }); LogLine("launched " + mainExe); }
                        catch (Exception ex) { LogLine("launch failed: " + ex.Message); }
                    }
                    else LogLine("exe missing: " + mainExe);
                }
                // A launch failure or a missing exe is logged but still returns 0.
                return 0;
            }
            catch (Exception ex)
            {
                LogLine("FAILED " + ex);
                return 1;
            }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
        return 0;
    }

    private static string? ArgValue(string[] args, string name)
    {
        // Accepts both --dir D:\Apps and --dir=D:\Apps, ignoring case; a bare --dir as the last
        // argument yields null, which keeps the default folder.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                return i + 1 < args.Length ? args[i + 1] : null;
            // --dir=C:\x 这种写法也认
            if (args[i].StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                return args[i][(name.Length + 1)..];
        }
        return null;
    }
}
