/*
 * 替身：代替 Windows Script Host 的 WScript.Shell COM 对象（Mono 没有 COM）。ShellLink 在
 * Type.GetTypeFromProgID 不可用时按 ProgId 找到这个类，只用到 CreateShortcut 和快捷方式的几个属性与 Save。
 * Save 按 Shell Link (.lnk) 的二进制格式写文件：文件头、作为本地路径的目标、设置过的字符串。
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MacDockSetup;

[ProgId("WScript.Shell")]
internal sealed class WshShell
{
    public WshShortcut CreateShortcut(string path) => new(path);
}

internal sealed class WshShortcut
{
    private readonly string _path;
    private int _iconIndex;

    public WshShortcut(string path) => _path = path;

    public string TargetPath { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";
    public string Description { get; set; } = "";
    private string _iconFile = "";

    // 形如 "路径,序号"：路径写进字符串区，序号写进文件头
    public string IconLocation
    {
        get => _iconFile + "," + _iconIndex;
        set
        {
            int comma = value.LastIndexOf(',');
            _iconFile = comma < 0 ? value : value.Substring(0, comma);
            _iconIndex = comma < 0 ? 0 : int.Parse(value.Substring(comma + 1));
        }
    }

    public void Save()
    {
        // LinkFlags：HasLinkInfo、IsUnicode，再加上每个非空字符串各自的标志位
        var strings = new[] { (Description, 0x04), (WorkingDirectory, 0x10), (Arguments, 0x20), (_iconFile, 0x40) };
        int flags = 0x02 | 0x80;
        foreach (var (text, bit) in strings) if (text.Length > 0) flags |= bit;

        var dir = Path.GetDirectoryName(Path.GetFullPath(_path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var w = new BinaryWriter(File.Create(_path));
        w.Write(0x4C);
        w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        w.Write(flags);
        w.Write(0x80);                 // FILE_ATTRIBUTE_NORMAL
        // Unlike links saved through the real WScript.Shell, which take the target's attributes
        // and timestamps, this stub always writes FILE_ATTRIBUTE_NORMAL and three zero times. It
        // also never sets HasLinkTargetIDList, so the file holds no ID list for the target.
        w.Write(new byte[24]);         // 创建、访问、修改时间
        w.Write(File.Exists(TargetPath) ? (int)new FileInfo(TargetPath).Length : 0);
        w.Write(_iconIndex);
        w.Write(1);                    // SW_SHOWNORMAL
        w.Write(new byte[12]);         // 热键和保留字段

        // LinkInfo：固定头 0x1C 字节，卷信息 17 字节（本地硬盘、无卷标），然后是以 0 结尾的本地路径和空后缀
        var basePath = Encoding.Default.GetBytes(TargetPath + "\0");
        w.Write(0x1C + 17 + basePath.Length + 1);
        w.Write(0x1C);
        w.Write(1);                    // VolumeIDAndLocalBasePath
        w.Write(0x1C);
        w.Write(0x1C + 17);
        w.Write(0);
        w.Write(0x1C + 17 + basePath.Length);
        w.Write(17); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
        w.Write(basePath);
        w.Write((byte)0);

        // StringData：每项是 2 字节字符数加 UTF-16 文本，不带结尾 0，按格式规定的顺序
        foreach (var (text, _) in strings)
        {
            if (text.Length == 0) continue;
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
        w.Write(0);                    // TerminalBlock
    }
}
