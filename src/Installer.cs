/*
 * Performs the install in a fixed order: stop running copies, unpack the embedded zip into the
 * chosen folder, drop the embedded uninstaller, create shortcuts, have the installed program set
 * or clear its own start-at-login, then register it under the per-user Uninstall key. Progress
 * text and percentages go out through optional callbacks, and a hard failure is thrown to the
 * caller. Detecting and closing running copies and the .NET 8 desktop runtime check are also
 * exposed for the setup window. Nothing is kept between calls; each run works only from the
 * Options passed in.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace MacDockSetup;

internal static class Installer
{
    /// <summary>
    /// Choices for one install; silent mode uses these defaults unless --dir overrides the folder.
    /// </summary>
    internal sealed class Options
    {
        public string Dir = InstallInfo.DefaultInstallDir;
        public bool AutoStart = true;
        public bool DesktopShortcut = true;
        public bool StartMenuShortcut = true;
    }

    // 进度 0-100。装失败要抛异常（GUI 负责弹窗，静默模式负责退出码）。
    internal static void Run(Options opt, Action<string>? log = null,
        Action<string, int>? progress = null)
    {
        // 0) 先把正在跑的 MacDock 关掉再覆盖文件：exe 在用时写不进去、
        //    关闭时还会自动恢复 Windows 任务栏，直接覆盖会被它再次隐藏。
        progress?.Invoke("正在关闭正在运行的 MacDock…", 4);
        // Runs before any file is written; Run itself does not ask, so silent mode closes a
        // running copy without a prompt.
        CloseRunning();
        log?.Invoke("运行中的 MacDock 已关闭（如有）");

        Directory.CreateDirectory(opt.Dir);

        // 1) 解压主程序到安装目录
        progress?.Invoke("正在解压程序文件…", 12);
        using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
                   ?? throw new InvalidOperationException("安装包损坏：缺少程序文件（payload.zip）"))
        using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
        {
            // Folder entries are counted too, so done reaches total on the last entry; Max guards
            // an empty archive against division by zero, and that case then fails at the
            // missing-exe check.
            int total = Math.Max(1, zip.Entries.Count);
            int done = 0;
            foreach (var entry in zip.Entries)
            {
                // An entry with an empty Name is a folder entry; its folder is made when a file
                // inside it is extracted.
                if (!string.IsNullOrEmpty(entry.Name))
                {
                    var target = Path.Combine(opt.Dir, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                    var subDir = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(subDir)) Directory.CreateDirectory(subDir);
                    ExtractWithRetry(entry, target, log);
                }

                done++;
                if (done % 8 == 0 || done == zip.Entries.Count)
                {
                    // Maps extraction onto 12 to 72 percent: with 40 entries, after 8 the bar
                    // shows 12 + 8*60/40 = 24, and at entry 40 it shows 72.
                    int p = 12 + (int)(done * 60.0 / total);
                    progress?.Invoke($"正在解压程序文件… {done}/{zip.Entries.Count}", p);
                }
            }
        }
        log?.Invoke("程序文件已解压到 " + opt.Dir);

        // 2) 放置卸载程序
        using (Stream? uninstaller = Assembly.GetExecutingAssembly().GetManifestResourceStream("MacDockUninstall.exe"))
        {
            // If the resource is absent no uninstaller is written and the install goes on.
            if (uninstaller != null)
            {
                using var fs = File.Create(Path.Combine(opt.Dir, InstallInfo.UninstallerName));
                uninstaller.CopyTo(fs);
                log?.Invoke("已放置卸载程序 " + InstallInfo.UninstallerName);
            }
        }

        var mainExe = Path.Combine(opt.Dir, InstallInfo.ExeName);
        // Checked before shortcuts and registration, so a payload without the main exe leaves no
        // shortcuts or Uninstall entry behind.
        if (!File.Exists(mainExe)) throw new InvalidOperationException($"解压后找不到 {InstallInfo.ExeName}");

        // 3) 快捷方式：桌面 + 开始菜单
        progress?.Invoke("正在创建快捷方式…", 76);
        if (opt.DesktopShortcut)
        {
            ShellLink.Create(InstallInfo.DesktopShortcut, targetPath: mainExe, arguments: "",
                iconPath: mainExe, workingDir: opt.Dir, description: InstallInfo.ShortcutName);
            log?.Invoke("桌面快捷方式：" + InstallInfo.DesktopShortcut);
        }
        if (opt.StartMenuShortcut)
        {
            Directory.CreateDirectory(InstallInfo.StartMenuFolder);
            ShellLink.Create(Path.Combine(InstallInfo.StartMenuFolder, InstallInfo.ShortcutName + ".lnk"),
                targetPath: mainExe, arguments: "", iconPath: mainExe, workingDir: opt.Dir,
                description: InstallInfo.ShortcutName);
            var uninstExe = Path.Combine(opt.Dir, InstallInfo.UninstallerName);
            // The uninstall shortcut is made only when the uninstaller file exists in the folder.
            if (File.Exists(uninstExe))
            {
                ShellLink.Create(Path.Combine(InstallInfo.StartMenuFolder, "卸载 " + InstallInfo.ShortcutName + ".lnk"),
                    targetPath: uninstExe, arguments: "", iconPath: uninstExe, workingDir: opt.Dir,
                    description: "卸载 " + InstallInfo.ShortcutName);
            }
            log?.Invoke("开始菜单：" + InstallInfo.StartMenuFolder);
        }

        // 4) 开机自启：交给主程序自己处理
        progress?.Invoke("正在写开机自启…", 88);
        var autoArg = opt.AutoStart ? "--install-autostart" : "--remove-autostart";
        // A nonzero or negative result is only logged; it never fails the install.
        int rc = RunMainProgram(mainExe, autoArg);
        log?.Invoke("开机自启：" + autoArg + " 退出码 " + rc + (rc == 0 ? "" : "（主程序会自己退回 Run 键，详见 fly.log）"));

        // 5) 控制面板 → 应用和功能 登记
        progress?.Invoke("正在登记卸载信息…", 94);
        WriteUninstallEntry(opt.Dir, mainExe);

        progress?.Invoke("完成", 100);
    }

    // 安全软件 / 索引器偶尔会瞬间占住文件句柄，第一次写就拒绝访问，
    // 给它几百毫秒让开、再试几次。重试后还是不行才把异常抛出去。
    private static void ExtractWithRetry(ZipArchiveEntry entry, string target, Action<string>? log)
    {
        int delayMs = 250;
        // Attempts 0 to 3 swallow IO or access errors and wait 250, 500, 1000 then 2000 ms, 3.75 s
        // in all; a failure on attempt 4, or any other exception type, propagates.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                entry.ExtractToFile(target, overwrite: true);
                if (attempt > 0) log?.Invoke($"重试 {attempt} 次后解压成功：{Path.GetFileName(target)}");
                return;
            }
            catch (Exception ex) when (attempt < 4 && (ex is IOException || ex is UnauthorizedAccessException))
            {
                log?.Invoke($"解压 {Path.GetFileName(target)} 第 {attempt + 1} 次失败（{ex.GetType().Name}），{delayMs}ms 后重试");
                System.Threading.Thread.Sleep(delayMs);
                delayMs *= 2;
            }
        }
    }

    // 最多等 30 秒防止安装器悬住
    private static int RunMainProgram(string exePath, string args)
    {
        try
        {
            // Returns the child's exit code, -1 if no process object came back, -2 after killing
            // it at the 30 s limit, or -3 if starting or waiting threw.
            var psi = new ProcessStartInfo(exePath, args) { UseShellExecute = false };
            using var p = Process.Start(psi);
            if (p == null) return -1;
            if (!p.WaitForExit(30_000))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return -2;
            }
            return p.ExitCode;
        }
        catch
        {
            return -3;
        }
    }

    private static void WriteUninstallEntry(string dir, string exePath)
    {
        // HKCU needs no elevation; a null key skips registration silently.
        using var key = Registry.CurrentUser.CreateSubKey(InstallInfo.UninstallKey, writable: true);
        if (key == null) return;
        var uninst = Path.Combine(dir, InstallInfo.UninstallerName);
        key.SetValue("DisplayName", InstallInfo.DisplayName + "（桌面 Dock）", RegistryValueKind.String);
        key.SetValue("DisplayVersion", InstallInfo.Version, RegistryValueKind.String);
        key.SetValue("Publisher", InstallInfo.Publisher, RegistryValueKind.String);
        // The ",0" suffix picks the first icon in the exe for the Apps list.
        key.SetValue("DisplayIcon", exePath + ",0", RegistryValueKind.String);
        key.SetValue("InstallLocation", dir, RegistryValueKind.String);
        // Quoted so a folder with spaces still runs; the quiet form appends /quiet to the same
        // path.
        key.SetValue("UninstallString", $"\"{uninst}\"", RegistryValueKind.String);
        key.SetValue("QuietUninstallString", $"\"{uninst}\" /quiet", RegistryValueKind.String);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        try
        {
            long bytes = 0;
            // Sums every file under the folder, including the uninstaller and anything already
            // there, e.g. 5,242,880 bytes becomes 5120 KB; an IO error skips only this value.
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) bytes += new FileInfo(f).Length;
            key.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord); // 控制面板按 KB 写 DWord
        }
        catch { /* best effort */ }
    }

    // 返回是否正在运行 + 它的路径（路径有时读不到，给个空串兜底，反正只拿来显示）
    internal static bool IsRunning(out string path)
    {
        path = "";
        var procs = Process.GetProcessesByName(InstallInfo.ProcessName);
        // Only the first matching process is inspected.
        foreach (var p in procs)
        {
            try { path = p.MainModule?.FileName ?? ""; return true; }
            catch { return true; } // 读不到路径也算在运行
        }
        return false;
    }

    // 先发 WM_CLOSE —— MacDock 靠退出钩子恢复任务栏（直接 Kill 会丢失），
    // 给 4 秒正常退出，还不走才强杀（整棵进程树）。
    internal static void CloseRunning()
    {
        var procs = Process.GetProcessesByName(InstallInfo.ProcessName).ToList();
        if (procs.Count == 0) return;
        foreach (var p in procs)
        {
            try { p.CloseMainWindow(); } catch { }
        }
        var sw = Stopwatch.StartNew();
        // Polls every 120 ms until all have exited or 4 s pass; a process without a main window
        // ignores the close request and is killed after the wait.
        while (sw.ElapsedMilliseconds < 4000 && procs.Any(p => !p.HasExited))
            System.Threading.Thread.Sleep(120);
        foreach (var p in procs)
        {
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
            // Every process object is disposed, whether it exited, was killed or threw.
            p.Dispose();
        }
        System.Threading.Thread.Sleep(400); // 给文件句柄一点释放时间
    }

    internal static bool DesktopRuntimePresent()
    {
        try
        {
            var shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "dotnet", "shared", "Microsoft.WindowsDesktop.App");
            // A subfolder named like 8.0.11 passes and 9.0.0 does not; only the Program Files
            // location is checked, and any exception reads as absent.
            return Directory.Exists(shared) &&
                   Directory.GetDirectories(shared).Any(d => Path.GetFileName(d).StartsWith("8.", StringComparison.Ordinal));
        }
        catch { return false; }
    }
}
