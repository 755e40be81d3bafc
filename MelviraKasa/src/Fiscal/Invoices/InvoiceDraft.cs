using Melvira.Kasa.Fiscal.Tax;

namespace Melvira.Kasa.Fiscal.Invoices;

/// <summary>An item to sell: where it comes from in the inventory plus what is sold.</summary>
public sealed record DraftLine(
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    IReadOnlyList<string> Labels,
    string? Gtin = null,
    decimal? Discount = null,
    string? ProductId = null);

/// <summary>Money received, by kind of payment.</summary>
public sealed record DraftPayment(PaymentKind Kind, decimal Amount);

/// <summary>
/// What the cashier entered: the input from which a fiscal invoice is built.
/// </summary>
public sealed record InvoiceDraft(
    InvoiceKind Kind,
    TransactionKind Transaction,
    IReadOnlyList<DraftLine> Lines,
    IReadOnlyList<DraftPayment> Payments,
    string? Cashier = null,
    string? BuyerId = null,
    string? BuyerCostCenterId = null,
    DateTimeOffset? AdvancePaidAt = null);

/// <summary>The referenced (original) invoice when issuing a refund.</summary>
public sealed record ReferentDocument(
    string Number,
    string SdcDateTime,
    InvoiceKind? Kind = null,
    TransactionKind? Transaction = null,
    decimal? Total = null,
    decimal AlreadyRefunded = 0m,
    bool InternalAdvanceRefund = false);

/// <summary>A computed, not yet signed or sent, invoice.</summary>
public sealed record PreparedInvoice(
    string RequestJson,
    decimal Total,
    IReadOnlyList<decimal> LineTotals,
    TaxBreakdown Taxes);
