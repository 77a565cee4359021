/*
 * 像用户一样运行构建出的 MacDockSetup.exe：每次用新的 HOME 和工作目录，跑完读它写下的文件、快捷方式和 Mono 注册表。
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace MacDockSetup;

public class SetupRunTests
{
    /// <summary>
    /// Five levels up from the test output folder. For example, from
    /// tests/MacDockSetup.Tests/bin/Debug/net48/ this gives the repository root, so SetupExe
    /// expects a Debug net48 build under src.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
    private static readonly string SetupExe = Path.Combine(Root, "src", "bin", "Debug", "net48", "MacDockSetup.exe");
    /// <summary>
    /// HOME is replaced for every run, so Mono's file-based current-user registry for the setup
    /// lands under the temporary home at this path.
    /// </summary>
    private const string CurrentVersion = ".mono/registry/CurrentUser/software/microsoft/windows/currentversion";

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own work folder, home,
    /// working directory and registry.
    /// </summary>
    private readonly string _work = Path.Combine(Path.GetTempPath(), "macdock-" + Guid.NewGuid().ToString("N"));
    private string Home => Path.Combine(_work, "home");
    /// <summary>
    /// The log is read again on every access, so it shows all runs so far in this home. It throws
    /// if the setup never wrote it.
    /// </summary>
    private string Log => File.ReadAllText(Path.Combine(Home, ".local/share/MacDockPrototype/setup.log"));

    public SetupRunTests() => Directory.CreateDirectory(Home);

    private Process Start(string args)
    {
        // The working directory is _work. The tests below expect the start-menu folder "MacDock
        // Desktop" to appear there.
        var psi = new ProcessStartInfo("mono", "\"" + SetupExe + "\" " + args) { UseShellExecute = false, WorkingDirectory = _work };
        psi.EnvironmentVariables["HOME"] = Home;
        return Process.Start(psi)!;
    }

    private int Run(string args)
    {
        using var p = Start(args);
        Assert.True(p.WaitForExit(60_000), "安装程序超时");
        return p.ExitCode;
    }

    private Dictionary<string, string> Values(string key)
    {
        var file = Path.Combine(Home, CurrentVersion, key, "values.xml");
        // A key that was never written gives an empty dictionary instead of throwing; the
        // EstimatedSize poll and the autostart check depend on this.
        if (!File.Exists(file)) return new();
        return XDocument.Load(file).Root!.Elements("value").ToDictionary(v => (string)v.Attribute("name")!, v => v.Value);
    }

    // .lnk 的 LinkInfo 紧跟 76 字节的文件头，其中第 16 字节处是本地路径的偏移
    private static string LinkTarget(string lnk)
    {
        var bytes = File.ReadAllBytes(lnk);
        // For links written by the WshShell stub, the int at 92 is 0x1C + 17 = 45, so the path
        // starts at 121. It runs to the first zero byte.
        int start = 76 + BitConverter.ToInt32(bytes, 76 + 16);
        return Encoding.Default.GetString(bytes, start, Array.IndexOf(bytes, (byte)0, start) - start);
    }

    [Fact]
    public void SilentInstallUnpacksMakesShortcutsAndRegisters()
    {
        var dir = Path.Combine(_work, "Apps", "MacDock");
        Assert.Equal(0, Run("--silent --dir \"" + dir + "\""));

        var exe = Path.Combine(dir, InstallInfo.ExeName);
        Assert.True(File.Exists(exe));
        Assert.True(File.Exists(Path.Combine(dir, InstallInfo.UninstallerName)));
        Assert.Equal(exe, LinkTarget(Path.Combine(Home, "Desktop", "MacDock Desktop.lnk")));
        Assert.Equal(Path.Combine(dir, InstallInfo.UninstallerName),
            LinkTarget(Path.Combine(_work, "MacDock Desktop", "卸载 MacDock Desktop.lnk")));

        var entry = Values("uninstall/macdockdesktop");
        Assert.Equal(dir, entry["InstallLocation"]);
        // The quiet uninstall string is the quoted uninstaller path followed by /quiet, the switch
        // that makes the uninstaller stub skip its prompt.
        Assert.Equal("\"" + Path.Combine(dir, InstallInfo.UninstallerName) + "\" /quiet", entry["QuietUninstallString"]);
        // The Run value must be the quoted exe path, which the prototype stub itself writes on
        // --install-autostart. This shows the setup really ran it.
        Assert.Equal("\"" + exe + "\"", Values("run")[InstallInfo.RegName]);
        Assert.Contains("start dir=" + dir, Log);
        Assert.Contains("开机自启：--install-autostart 退出码 0", Log);
        Assert.Contains("install ok", Log);
    }

    [Fact]
    public void DirFormsAndFailure()
    {
        var dir = Path.Combine(_work, "eq");
        // Checks the /S switch and the --dir=path form, with no quotes and no space.
        Assert.Equal(0, Run("/S --dir=" + dir));
        Assert.True(File.Exists(Path.Combine(dir, InstallInfo.ExeName)));

        // 结尾孤零零的 --dir 用默认目录
        Assert.Equal(0, Run("/silent --dir"));
        Assert.True(File.Exists(Path.Combine(Home, ".local/share/Programs/MacDockDesktop", InstallInfo.ExeName)));

        var blocker = Path.Combine(_work, "file");
        File.WriteAllText(blocker, "");
        // The install folder lies under a regular file, so it cannot be created. The run must exit
        // with 1 and log a FAILED line.
        Assert.Equal(1, Run("--silent --dir " + Path.Combine(blocker, "sub")));
        Assert.Contains("FAILED ", Log);
    }

    [Fact]
    public void LaunchThenReinstallClosesRunningCopy()
    {
        var dir = Path.Combine(_work, "dock");
        // With --launch the setup starts the installed exe. The prototype stub then keeps a window
        // open under the process name that WaitForDock searches for.
        Assert.Equal(0, Run("--silent --launch --dir " + dir));
        Assert.Contains("launched " + Path.Combine(dir, InstallInfo.ExeName), Log);
        var running = WaitForDock();

        // The second install into the same folder has to close the running copy before it returns.
        // HasExited is checked right after the exit, with no waiting.
        Assert.Equal(0, Run("--silent --dir " + dir));
        Assert.True(running.HasExited, "第二次安装没有关掉正在运行的 MacDock");
    }

    // 窗口安装：在 Xvfb 里按客户区坐标点窗口，取消“开机自启”“桌面快捷方式”“立即启动”后点“安装”，再点“完成”
    [Fact]
    public void WindowInstallFollowsCheckboxes()
    {
        using var setup = Start("");
        // --sync blocks until a window whose name starts with MacDock exists; it needs a running X
        // display. --shell prints the window origin as X= and Y= lines.
        var window = XDoTool("search --sync --maxdepth 1 --name ^MacDock").Trim();
        var geometry = XDoTool("getwindowgeometry --shell " + window);
        int x = int.Parse(geometry.Split('\n').First(l => l.StartsWith("X=")).Substring(2));
        int y = int.Parse(geometry.Split('\n').First(l => l.StartsWith("Y=")).Substring(2));
        // Offsets are relative to the window origin. The 300 ms pause gives the form time to react
        // before the next click.
        void Click(int cx, int cy) { XDoTool($"mousemove {x + cx} {y + cy} click 1"); Thread.Sleep(300); }
        foreach (var cy in new[] { 158, 184, 236 }) Click(40, cy);
        // The same point is clicked again later as "Finish", so the button must keep its position
        // after the install.
        Click(400, 436);

        var exe = Path.Combine(Home, ".local/share/Programs/MacDockDesktop", InstallInfo.ExeName);
        // Polls for up to 200 × 100 ms, about 20 s, until EstimatedSize appears, which is taken as
        // the end of registration. An extra 500 ms follows before the second click.
        for (int i = 0; i < 200 && !Values("uninstall/macdockdesktop").ContainsKey("EstimatedSize"); i++) Thread.Sleep(100);
        Thread.Sleep(500);
        Click(400, 436);
        Assert.True(setup.WaitForExit(10_000), "点“完成”后窗口没有关闭");

        // DisplayIcon is stored as "exe,0". Replace removes every ",0" in the string before
        // comparing with the exe path.
        Assert.Equal(exe, Values("uninstall/macdockdesktop")["DisplayIcon"].Replace(",0", ""));
        Assert.True(File.Exists(Path.Combine(_work, "MacDock Desktop", "MacDock Desktop.lnk")));
        Assert.False(File.Exists(Path.Combine(Home, "Desktop", "MacDock Desktop.lnk")));
        Assert.False(Values("run").ContainsKey(InstallInfo.RegName));
        Assert.Empty(Process.GetProcessesByName(InstallInfo.ProcessName));
    }

    private static string XDoTool(string args)
    {
        // Reading all output before WaitForExit keeps a full output pipe from blocking both
        // processes.
        using var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    private static Process WaitForDock()
    {
        // The Sleep runs after each failed lookup, so the search gives up after 100 tries, about
        // 10 s. It returns the first process found.
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
        {
            var found = Process.GetProcessesByName(InstallInfo.ProcessName);
            if (found.Length > 0) return found[0];
        }
        throw new Xunit.Sdk.XunitException("MacDock 没有启动");
    }
}
