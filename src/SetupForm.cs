/*
 * Provides the windowed install: a fixed-size dialog collects the folder and four option
 * checkboxes, then runs the installer on a worker thread while its log and progress callbacks are
 * marshalled back to update the bar, status label and log box. Two flags drive the Install button:
 * _busy ignores clicks during a run, and _installed turns it into a finish button that closes the
 * window. After a successful run it can start the installed program.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MacDockSetup;

internal sealed class SetupForm : Form
{
    private readonly TextBox _dirBox;
    private readonly CheckBox _chkAutoStart;
    private readonly CheckBox _chkDesktop;
    private readonly CheckBox _chkStartMenu;
    private readonly CheckBox _chkLaunch;
    private readonly ProgressBar _bar;
    private readonly Label _status;
    private readonly Button _btnInstall;
    private readonly Button _btnClose;
    private readonly TextBox _log;
    /// <summary>
    /// Set only while a run is under way; cleared on both success and failure.
    /// </summary>
    private bool _busy;
    private bool _installed;

    public SetupForm()
    {
        Text = "MacDock 安装程序";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 470);
        BackColor = Color.FromArgb(247, 247, 250);
        Font = new Font("Microsoft YaHei UI", 9f);
        // May be null, in which case the picture box below shows no image.
        Icon = TryLoadIcon();

        var iconBox = new PictureBox
        {
            Location = new Point(20, 18), Size = new Size(48, 48),
            SizeMode = PictureBoxSizeMode.Zoom, Image = Icon?.ToBitmap()
        };
        Controls.Add(iconBox);
        Controls.Add(new Label { Text = "MacDock Desktop", Location = new Point(80, 18), AutoSize = true,
            Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold) });
        Controls.Add(new Label { Text = "macOS 风格 Dock · 含设置中心（Dock 背景 / 透明度 / 图标大小 / 开机自启）",
            Location = new Point(82, 50), AutoSize = true, ForeColor = Color.FromArgb(102, 102, 112) });

        Controls.Add(new Label { Text = "安装位置", Location = new Point(20, 84), AutoSize = true });
        _dirBox = new TextBox { Location = new Point(20, 108), Width = 440, Text = InstallInfo.DefaultInstallDir };
        Controls.Add(_dirBox);
        var btnBrowse = new Button { Text = "浏览…", Location = new Point(468, 107), Size = new Size(72, 26), FlatStyle = FlatStyle.System };
        btnBrowse.Click += OnBrowse;
        Controls.Add(btnBrowse);

        _chkAutoStart = NewCheck("开机自动启动（推荐）", 148); _chkAutoStart.Checked = true;
        _chkDesktop = NewCheck("在桌面创建快捷方式", 174); _chkDesktop.Checked = true;
        _chkStartMenu = NewCheck("创建开始菜单快捷方式", 200); _chkStartMenu.Checked = true;
        _chkLaunch = NewCheck("安装完成后立即启动 MacDock", 226); _chkLaunch.Checked = true;

        _bar = new ProgressBar { Location = new Point(20, 264), Size = new Size(520, 8), Style = ProgressBarStyle.Continuous, Maximum = 100 };
        Controls.Add(_bar);
        _status = new Label { Text = "点「安装」开始", Location = new Point(20, 280), AutoSize = true, ForeColor = Color.FromArgb(68, 68, 76) };
        Controls.Add(_status);
        _log = new TextBox
        {
            Location = new Point(20, 304), Size = new Size(520, 106), Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Consolas", 8.5f)
        };
        Controls.Add(_log);

        _btnInstall = new Button { Text = "安装", Location = new Point(348, 420), Size = new Size(104, 32),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(10, 132, 255), ForeColor = Color.White };
        _btnInstall.FlatAppearance.BorderSize = 0;
        _btnInstall.Click += OnInstall;
        Controls.Add(_btnInstall);
        _btnClose = new Button { Text = "取消", Location = new Point(460, 420), Size = new Size(80, 32), FlatStyle = FlatStyle.System };
        _btnClose.Click += (_, _) => Close();
        Controls.Add(_btnClose);

        Log("无需管理员权限：文件装到当前用户的 LocalAppData，快捷方式和开机自启都在 HKCU。");
        // Checked once at construction; a missing runtime only warns and does not block
        // installing.
        if (!Installer.DesktopRuntimePresent())
        {
            Log("警告：没有检测到 .NET 8 桌面运行时，MacDock 装完可能起不来。");
            Log("下载：https://dotnet.microsoft.com/download/dotnet/8.0 （Desktop Runtime x64）");
        }
    }

    /// <summary>
    /// Places each checkbox at a fixed x and the given y, adding it to the form before returning
    /// it.
    /// </summary>
    private CheckBox NewCheck(string text, int y)
    {
        var c = new CheckBox { Text = text, Location = new Point(22, y), AutoSize = true };
        Controls.Add(c);
        return c;
    }

    private static Icon? TryLoadIcon()
    {
        try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { return null; }
    }

    private void OnBrowse(object? sender, EventArgs e)
    {
        using var dlg = new FolderBrowserDialog
        {
            Description = "选择安装位置",
            SelectedPath = Directory.Exists(_dirBox.Text) ? _dirBox.Text : InstallInfo.DefaultInstallDir
        };
        if (dlg.ShowDialog(this) == DialogResult.OK) _dirBox.Text = dlg.SelectedPath;
    }

    private void Log(string line) => _log.AppendText(line + Environment.NewLine);

    private void SetStatus(string text, int percent)
    {
        _status.Text = text;
        // Clamped because Value throws outside Minimum to Maximum; Refresh repaints the label at
        // once instead of at the next paint.
        _bar.Value = Math.Clamp(percent, 0, 100);
        _status.Refresh();
    }

    private async void OnInstall(object? sender, EventArgs e)
    {
        if (_busy) return;
        // After a successful run the button shows its finished label, and a click closes the form
        // instead of installing again.
        if (_installed) { Close(); return; }

        var dir = _dirBox.Text.Trim();
        // Only an empty or whitespace path is rejected here; anything else goes to the installer,
        // which creates the folder.
        if (dir.Length == 0) { MessageBox.Show(this, "请先选一个安装位置。", "MacDock", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        // 安装前确认是否关闭正在跑的实例（覆盖被锁住的 exe 会失败，且任务栏会被它再次隐藏）
        if (Installer.IsRunning(out var runningPath))
        {
            var ask = MessageBox.Show(this,
                "检测到 MacDock 正在运行" + (string.IsNullOrEmpty(runningPath) ? "" : "（" + runningPath + "）") + "。\n\n"
                + "安装程序需要先关闭它（关闭时会自动恢复 Windows 任务栏）。是否继续？",
                "MacDock 安装程序", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Declining leaves the form as it was; accepting only lets the run proceed, since
            // Installer.Run does the actual closing.
            if (ask != DialogResult.Yes) return;
        }

        _busy = true;
        // Inputs are locked before the await so a second click or an edit cannot change the run
        // under way.
        _btnInstall.Enabled = false; _btnClose.Enabled = false; _dirBox.Enabled = false;
        foreach (var c in new[] { _chkAutoStart, _chkDesktop, _chkStartMenu, _chkLaunch }) c.Enabled = false;

        var opt = new Installer.Options
        {
            Dir = dir,
            AutoStart = _chkAutoStart.Checked,
            DesktopShortcut = _chkDesktop.Checked,
            StartMenuShortcut = _chkStartMenu.Checked
        };
        try
        {
            // The installer blocks on sleeps and process waits, so it runs on the thread pool;
            // each callback goes through Ui to touch controls on the UI thread.
            await Task.Run(() => Installer.Run(opt, log: line => Ui(() => Log(line)), progress: (text, percent) =>
                Ui(() => SetStatus(text, percent))));
            _installed = true;
            _btnInstall.Enabled = true; _btnInstall.Text = "完成";
            _btnClose.Text = "关闭"; _btnClose.Enabled = true;
            SetStatus("安装完成", 100);
            Log("—— 安装完成 ——");
        }
        catch (Exception ex)
        {
            _busy = false;
            _btnInstall.Enabled = true; _btnClose.Enabled = true;
            // Exceptions from the worker surface here after the await, on the UI thread, and reset
            // the bar to 0.
            SetStatus("安装失败：" + ex.Message, 0);
            Log("错误：" + ex);
            MessageBox.Show(this, "安装失败：" + ex.Message, "MacDock 安装程序", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        _busy = false;

        // Reached only after a successful install, since the failure path returns early.
        if (_chkLaunch.Checked)
        {
            var mainExe = Path.Combine(dir, InstallInfo.ExeName);
            if (File.Exists(mainExe))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(mainExe) { UseShellExecute = true, WorkingDirectory = dir });
                    Log("已启动 MacDock。");
                }
                catch (Exception ex) { Log("启动失败：" + ex.Message); }
            }
        }
    }

    private void Ui(Action action)
    {
        if (IsDisposed) return;
        // BeginInvoke queues the update without blocking the worker; the IsDisposed check drops
        // updates that arrive after the window is gone.
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }
}
