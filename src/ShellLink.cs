/*
 * Builds a .lnk file through late-bound COM calls, setting only the properties that have values
 * and releasing both COM objects however the call ends.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace MacDockSetup;

// 通过 WScript.Shell COM 创建 .lnk 快捷方式
internal static class ShellLink
{
    internal static void Create(string lnkPath, string targetPath, string arguments, string? iconPath,
        string? workingDir, string? description)
    {
        object? shortcut = null;
        object? shell = null;
        try
        {
            Type? wshType;
            try { wshType = Type.GetTypeFromProgID("WScript.Shell"); }
            // Mono 没有 COM：改用本程序里标着 [ProgId("WScript.Shell")] 的类
            catch (NotImplementedException)
            {
                wshType = Array.Find(typeof(ShellLink).Assembly.GetTypes(),
                    x => x.GetCustomAttribute<ProgIdAttribute>()?.Value == "WScript.Shell");
            }
            wshType = wshType
                ?? throw new InvalidOperationException("系统缺少 WScript.Shell，无法创建快捷方式");
            shell = Activator.CreateInstance(wshType);
            // CreateShortcut only prepares the object in memory; nothing is written until Save
            // below.
            shortcut = wshType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath })!;
            var t = shortcut.GetType();
            Set("TargetPath", targetPath);
            if (!string.IsNullOrEmpty(arguments)) Set("Arguments", arguments);
            if (!string.IsNullOrEmpty(workingDir)) Set("WorkingDirectory", workingDir);
            // IconLocation takes a path and an index; 0 is the first icon in the file.
            if (!string.IsNullOrEmpty(iconPath)) Set("IconLocation", iconPath + ",0");
            if (!string.IsNullOrEmpty(description)) Set("Description", description);

            t.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            return;

            // A local function placed after the return; it captures t and shortcut, so it works
            // only once both are set.
            void Set(string name, object value) =>
                t.InvokeMember(name, BindingFlags.SetProperty, null, shortcut, new[] { value });
        }
        finally
        {
            // The shortcut is released before the shell that created it, and only when each is a
            // real COM wrapper.
            if (shortcut != null && Marshal.IsComObject(shortcut)) Marshal.ReleaseComObject(shortcut);
            if (shell != null && Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
        }
    }
}
