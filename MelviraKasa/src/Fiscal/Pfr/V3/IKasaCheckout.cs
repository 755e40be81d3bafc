using Melvira.Kasa.Fiscal.Invoices;

namespace Melvira.Kasa.Fiscal.Pfr.V3;

/// <summary>Issues receipts through a fiscal processor and settles an unconfirmed attempt.</summary>
public interface IKasaCheckout
{
    ReferentDocument? ReferentFor(IssuedReceipt original);

    Task<IssuedReceipt> IssueAsync(
        InvoiceDraft draft, ReferentDocument? referent, string? cashierId, CancellationToken cancellationToken = default);

    Task<IssuedReceipt> RecoverAsync(CancellationToken cancellationToken = default);
}

/// <summary>A definite refusal: the receipt was not issued and may be issued again.</summary>
public sealed class PfrRejectedException(string message) : Exception(message);

/// <summary>Where the training checkout keeps its attempts and the signed results.</summary>
public interface ITrainingJournal
{
    TrainingAttempt? Pending { get; }

    void Begin(TrainingAttempt attempt);

    void Complete(TrainingAttempt attempt, LpfrInvoiceResult result);

    LpfrInvoiceResult? FindSaved(string requestId);
}
