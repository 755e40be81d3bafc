/*
 * Uploads each issued receipt the journal has not yet marked synced, one at a time in the order
 * their attempts started, and sums up the run in a SyncReport. Only Uploaded changes the journal,
 * and Revoked or any other outcome ends the run early.
 */
using Melvira.Kasa.Fiscal.Pfr.V3;

namespace Melvira.Kasa.Sync;

/// <summary>
/// RunAsync handles any variant other than Uploaded, Rejected and Revoked the same way as Offline.
/// </summary>
public abstract record UploadResult
{
    public sealed record Uploaded : UploadResult;
    /// <param name="Reason">Причина, з якої ДПС відхилила чек.</param>
    public sealed record Rejected(string Reason) : UploadResult;
    public sealed record Revoked : UploadResult;
    /// <summary>
    /// Нема зв'язку — далі пробувати не треба, першої ж спроби вистачить щоб зрозуміти.
    /// </summary>
    public sealed record Offline : UploadResult;
}

/// <param name="Uploaded">Скільки загрузилось цього разу.</param>
/// <param name="Waiting">Скільки чеків лишилось незавантаженими.</param>
/// <param name="Problems">Причини відмов, по одній на відхилений чек.</param>
public sealed record SyncReport(
    int Uploaded,
    int Waiting,
    IReadOnlyList<string> Problems,
    bool Offline,
    bool Revoked);

public static class ReceiptSync
{
    public static async Task<SyncReport> RunAsync(
        IReceiptJournal journal,
        DeviceApi api,
        string token,
        CancellationToken cancellationToken = default)
    {
        // Незавантажені чеки — у порядку, в якому їх почали видавати
        var waiting = journal.Issued()
            .Where(r => !journal.IsSynced(r.Attempt.RequestId))
            .OrderBy(r => r.Attempt.StartedAt)
            .ToList();

        // Waiting is waiting.Count minus this, so both rejected and untried receipts count as
        // waiting. For example, with 5 pending, 2 uploaded, 1 rejected and then Offline, Waiting
        // is 3.
        var uploaded = 0;
        var problems = new List<string>();

        foreach (var receipt in waiting)
        {
            // Тільки успішна відповідь ДПС позначає чек як завантажений
            // Все інше лишається незавантаженим і піде наступного разу
            switch (await api.UploadReceiptAsync(token, receipt, cancellationToken))
            {
                case UploadResult.Uploaded:
                    journal.MarkSynced(receipt.Attempt.RequestId);
                    uploaded++;
                    break;

                case UploadResult.Rejected r:
                    // Чек відхилено — причину віддаємо у звіт
                    problems.Add(r.Reason);
                    // The receipt stays unsynced, so the next run sends it again.
                    break;

                // Токен відкликано — далі не йдемо
                case UploadResult.Revoked:
                    // Only this case reports Revoked as true.
                    return new SyncReport(uploaded, waiting.Count - uploaded, problems, false, true);

                // Нема зв'язку — решта почекає наступного разу
                default:
                    return new SyncReport(uploaded, waiting.Count - uploaded, problems, true, false);
            }
        }

        // Every pending receipt got an Uploaded or Rejected answer.
        return new SyncReport(uploaded, waiting.Count - uploaded, problems, false, false);
    }
}
