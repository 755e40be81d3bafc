/*
 * Keeps the sandbox address and PIN in a file under the app data folder, encrypted with Windows
 * DPAPI for the current user. Load decrypts and deserializes the file, and Save hands the record
 * to ProtectedTrainingJournal.Write.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace Melvira.Kasa.Windows;

internal sealed record LpfrSandboxSettings(string Address, string Pin)
{
    public static string FileName => Path.Combine(ProtectedTrainingJournal.AppDataPath, "connection.melvira");

    /// <summary>
    /// After trimming, accepts only an absolute http URL on the fixed sandbox host, port 8888, with
    /// no user info, query or fragment, and a path of one segment of letters, digits, underscore or
    /// hyphen before /api; /abc_1/api/ passes, /a/b/api fails.
    /// </summary>
    public static Uri ParseAddress(string value)
    {
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var address)
            || address.Scheme != Uri.UriSchemeHttp
            || address.IdnHost != "devesdc.sandbox.suf.purs.gov.rs"
            || address.Port != 8888
            || address.UserInfo.Length > 0
            || address.Query.Length > 0
            || address.Fragment.Length > 0
            || !Regex.IsMatch(address.AbsolutePath, @"\A/[A-Za-z0-9_-]+/api/?\z", RegexOptions.CultureInvariant))
            throw new InvalidOperationException("Unesite adresu razvojnog L-PFR-a iz SUF sandbox portala.");

        return address;
    }

    /// <summary>
    /// Returns null when no file exists. A file protected by another user makes Unprotect throw.
    /// </summary>
    public static LpfrSandboxSettings? Load()
    {
        if (!File.Exists(FileName))
            return null;

        var bytes = ProtectedData.Unprotect(File.ReadAllBytes(FileName), null, DataProtectionScope.CurrentUser);
        // The decrypted bytes holding the PIN are wiped even if deserialization throws.
        try { return JsonSerializer.Deserialize<LpfrSandboxSettings>(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>Protected for the current Windows user, as Load expects.</summary>
    public void Save() => ProtectedTrainingJournal.Write(FileName, this);
}
