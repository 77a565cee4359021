/*
 * 安装流程本身的分支：解压时文件被占住会重试；安装包里没有主程序时，在快捷方式和卸载登记之前就失败。
 * 这里的 payload.zip 是测试项目自己打的包，只有一个 data.txt。
 */
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MacDockSetup;

public class InstallerTests
{
    [Fact]
    public async Task LockedFileIsRetriedAndMissingExeStopsBeforeShortcuts()
    {
        var dir = Path.Combine(Path.GetTempPath(), "macdock-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var lines = new List<string>();
        int highest = 0;
        // The payload's only file is opened with FileShare.None before the install starts, so
        // extraction fails. The handle is disposed after 300 ms, so a later retry can succeed and
        // the log shows one failure and then a success.
        var locked = new FileStream(Path.Combine(dir, "data.txt"), FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        var release = Task.Delay(300).ContinueWith(_ => locked.Dispose());

        // Installer.Run must throw because the test payload has no main exe. The progress callback
        // keeps only the highest percentage reported before the throw.
        var ex = Assert.Throws<InvalidOperationException>(() =>
            Installer.Run(new Installer.Options { Dir = dir }, lines.Add, (_, p) => highest = Math.Max(highest, p)));
        // Awaited so the lock is surely released before data.txt is read below; otherwise
        // ReadAllText would fail on the still-open handle.
        await release;

        Assert.Contains(lines, l => l.StartsWith("解压 data.txt 第 1 次失败"));
        Assert.Contains(lines, l => l.StartsWith("重试 ") && l.EndsWith("次后解压成功：data.txt"));
        Assert.StartsWith("测试用的安装包", File.ReadAllText(Path.Combine(dir, "data.txt")));
        Assert.Contains(InstallInfo.ExeName, ex.Message);
        Assert.True(highest < 76, "快捷方式一步不该开始，进度到了 " + highest);
        Assert.DoesNotContain(lines, l => l.StartsWith("桌面快捷方式"));
    }
}
