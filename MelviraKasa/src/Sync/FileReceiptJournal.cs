using System.Text.Json;
using Melvira.Kasa.Fiscal.Pfr.V3;

namespace Melvira.Kasa.Sync;

/// <summary>
/// The till's receipt journal as plain JSON files in the given folder: the pending attempt,
/// one file per issued receipt, and a marker per receipt synced to the server.
/// </summary>
public sealed class FileReceiptJournal(string folder) : IReceiptJournal
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private string PendingFile => Path.Combine(folder, "pending.json");
    private string IssuedFolder => Path.Combine(folder, "issued");
    private string SyncedFolder => Path.Combine(folder, "synced");

    public IssueAttempt? Pending => File.Exists(PendingFile)
        ? JsonSerializer.Deserialize<IssueAttempt>(File.ReadAllBytes(PendingFile), Json)
        : null;

    /// <summary>In the order they were begun.</summary>
    public IReadOnlyList<IssuedReceipt> Issued() => !Directory.Exists(IssuedFolder) ? [] : Directory
        .GetFiles(IssuedFolder, "*.json")
        .Select(file => JsonSerializer.Deserialize<IssuedReceipt>(File.ReadAllBytes(file), Json)!)
        .OrderBy(receipt => receipt.Attempt.StartedAt)
        .ToList();

    public bool IsSynced(string requestId) => File.Exists(Path.Combine(SyncedFolder, requestId));

    public void MarkSynced(string requestId) => Write(Path.Combine(SyncedFolder, requestId), []);

    // Recorded before anything is sent.
    public void Begin(IssueAttempt attempt) => Write(PendingFile, JsonSerializer.SerializeToUtf8Bytes(attempt, Json));

    public void Complete(IssueAttempt attempt, LpfrInvoiceResult result)
    {
        Write(Path.Combine(IssuedFolder, attempt.RequestId + ".json"),
            JsonSerializer.SerializeToUtf8Bytes(new IssuedReceipt(attempt, result), Json));
        File.Delete(PendingFile);
    }

    public void Reject(IssueAttempt attempt, string message) => File.Delete(PendingFile);

    private static void Write(string path, byte[] bytes)
    {
        // Written beside the target and moved into place, so a crash never leaves half a file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".novo";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, overwrite: true);
    }
}
