using System.IO;
using System.Text.Json;

namespace Melvira.Kasa.Windows;

/// <summary>The till's settings: the server's address, the receipt printer, its paper width in dots and the drawer.</summary>
internal sealed record KasaSettings(Uri? Api, string? Printer, int PaperWidth, bool Drawer)
{
    public static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Example Vendor", "MELVIRA");

    private static string FileName => Path.Combine(Folder, "kasa.json");

    public static KasaSettings Load() => File.Exists(FileName)
        ? JsonSerializer.Deserialize<KasaSettings>(File.ReadAllBytes(FileName)) ?? Default
        : Default;

    public static KasaSettings Default => new(null, null, 384, false);

    public void Save() => WriteFile(FileName, JsonSerializer.SerializeToUtf8Bytes(this));

    /// <summary>Written beside the target and moved into place, so a crash never leaves half a file.</summary>
    public static void WriteFile(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path + ".novo", bytes);
        File.Move(path + ".novo", path, overwrite: true);
    }
}
