/*
 * Holds the fixed names, registry paths and per-user folders that the installer, setup window and
 * entry point share, so every install writes to the same places and later lookups find them.
 */
namespace MacDockSetup;

internal static class InstallInfo
{
    internal const string ExeName = "MacDockPrototype.exe";
    internal const string ProcessName = "MacDockPrototype";

    internal const string ShortcutName = "MacDock Desktop";
    internal const string DisplayName = "MacDock Desktop";
    internal const string Publisher = "MacDock";
    internal const string RegName = "MacDockDesktop";

    internal const string UninstallerName = "MacDockUninstall.exe";
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + RegName;

    /// <summary>
    /// Reports the setup assembly's own version to three parts, e.g. 1.4.2, and falls back to 0.0.0
    /// when the assembly has none.
    /// </summary>
    internal static string Version => typeof(InstallInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    internal static string DefaultInstallDir =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", RegName);

    internal static string DesktopShortcut =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            ShortcutName + ".lnk");

    internal static string StartMenuFolder =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName);
}
