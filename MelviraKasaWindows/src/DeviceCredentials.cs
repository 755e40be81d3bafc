/*
 * Keeps one device pairing per API host as a JSON file encrypted with Windows DPAPI under the
 * user's local application data folder. FileFor maps a host to its file, so Load, Save and Delete
 * for the same host meet at one path. Load yields null when the file is missing, undecryptable or
 * unparsable.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Melvira.Kasa.Sync;

namespace Melvira.Kasa.Windows;

/// <summary>
/// Where the device pairing for an API host lives, encrypted for the current Windows user.
/// </summary>
internal static class DeviceCredentials
{
    private static string FileFor(Uri api)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(api.GetLeftPart(UriPartial.Authority))))[..16];
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Example Vendor", "MELVIRA", "Uparivanje", hash + ".bin");
    }

    public static DevicePairing? Load(Uri api)
    {
        var path = FileFor(api);
        if (!File.Exists(path)) return null;
        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            // The decrypted JSON is wiped whether or not deserialization succeeds.
            try { return JsonSerializer.Deserialize<DevicePairing>(plain); } finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException) { return null; }
    }

    public static void Save(Uri api, DevicePairing pairing)
    {
        var path = FileFor(api);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(pairing);
        try
        {
            var temp = path + ".novo";
            File.WriteAllBytes(temp, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
            // The new file is fully written before it replaces the old one.
            File.Move(temp, path, overwrite: true);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    public static void Delete(Uri api) => File.Delete(FileFor(api));
}
