/*
 * Keeps the fiscal journal's issue attempts, their results and their sync state, and builds a
 * referent document from it for refunds. JournalReferent.For scans every issued receipt, keeps
 * refunds of the original's invoice kind whose request JSON names the original's invoice number,
 * and sums their totals as the already-refunded amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Melvira.Kasa.Fiscal.Invoices;
using Melvira.Kasa.Fiscal.Tax;

namespace Melvira.Kasa.Fiscal.Pfr.V3;

// Pokušaj izdavanja računa: podaci zahtjeva poslanog gateway-u.
public sealed record IssueAttempt(
    string RequestId,
    string DeviceId,
    string CardUid,
    InvoiceKind Kind,
    TransactionKind Transaction,
    decimal Total,
    string RequestJson,
    string? CashierId,
    DateTimeOffset StartedAt,
    IReadOnlyList<string>? ProductIds = null);

public sealed record IssuedReceipt(IssueAttempt Attempt, LpfrInvoiceResult Receipt);

// Referentni dokument za izvorni račun: uz podatke izvornog računa nosi zbroj iznosa refundacija iste vrste
// koje ga referenciraju kroz referentDocumentNumber.
public static class JournalReferent
{
    public static ReferentDocument For(IReceiptJournal journal, IssuedReceipt original)
    {
        // Only same-kind refunds reach the JSON parse, because the && stops first. Example: an
        // original with total 100 and two matching refunds of 30 and 20 gives alreadyRefunded 50.
        var alreadyRefunded = journal.Issued().Where(r => r.Attempt.Transaction == TransactionKind.Refund && r.Attempt.Kind == original.Attempt.Kind && ReferencesNumber(r, original.Receipt.InvoiceNumber))
                             .Sum(r => r.Attempt.Total);
        return new ReferentDocument(original.Receipt.InvoiceNumber, original.Receipt.SdcDateTime, original.Attempt.Kind, original.Attempt.Transaction, original.Attempt.Total, alreadyRefunded, false);
    }

    private static bool ReferencesNumber(IssuedReceipt receipt, string number)
    {
        using var document = JsonDocument.Parse(receipt.Attempt.RequestJson);
        // Only a string property equal to the number counts. A missing property or a numeric value
        // gives false, and malformed JSON makes JsonDocument.Parse throw.
        return document.RootElement.TryGetProperty("referentDocumentNumber", out var value) && value.ValueKind == JsonValueKind.String && value.GetString() == number;
    }
}

// Dnevnik kase: pokušaji, izdati računi i njihov prenos na server.
public interface IReceiptJournal
{
    IssueAttempt? Pending { get; }

    IReadOnlyList<IssuedReceipt> Issued();

    bool IsSynced(string requestId);

    void MarkSynced(string requestId);

    void Begin(IssueAttempt attempt);

    void Complete(IssueAttempt attempt, LpfrInvoiceResult result);

    void Reject(IssueAttempt attempt, string message);
}
