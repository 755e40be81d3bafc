/*
 * Issues invoices through an L-PFR device while keeping at most one unconfirmed attempt in a
 * journal. IssueSaleAsync and IssueRelatedAsync validate input and the device status, then build a
 * JSON request. Both hand the request to SubmitAsync, which records the attempt with journal.Begin
 * before sending it. Finish accepts a signed result only when it matches the attempt's card and
 * total, and only then calls journal.Complete. Any unconfirmed failure leaves the journal's
 * pending attempt in place, which blocks further issuing until RecoverAsync completes it from a
 * saved or device-reported result.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Melvira.Kasa.Fiscal.Invoices;

namespace Melvira.Kasa.Fiscal.Pfr.V3;

/// <summary>
/// A retained attempt plus the L-PFR-signed copy produced for it.
/// </summary>
public sealed record SavedLpfrInvoice(TrainingAttempt Attempt, LpfrInvoiceResult Receipt);

/// <summary>
/// Surfaces a single invoice outcome that could not be proven; never hides the request so it can
/// be re-checked instead of being duplicated.
/// </summary>
public sealed class OutcomeUnknownException(string requestId) : Exception(
    $"Ishod nije potvrđen. Proverite isti zahtev {requestId} pre sledećeg računa.");

/// <summary>
/// The sandbox operation surface in the common v3 terms: retain the request, check the card
/// per invoice, keep an unconfirmed attempt pending until it is checked, and accept only an
/// L-PFR signature bound to the card and the retained total. Software may block; it never signs.
/// </summary>
public sealed class LpfrTrainingCheckout
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly LpfrClient device;
    private readonly ITrainingJournal journal;
    private readonly string deviceId;
    private readonly Uri apiBase;

    public LpfrTrainingCheckout(LpfrClient device, Uri apiBase, ITrainingJournal journal)
    {
        this.device = device;
        this.journal = journal;
        this.apiBase = apiBase;
        // The device identity is the uppercase hex SHA-256 of the base URI with trailing slashes
        // removed. Attempts stored in the journal carry it, so recovery and related invoices are
        // tied to the endpoint that issued them.
        deviceId = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(apiBase.AbsoluteUri.TrimEnd('/'))));
    }

    public Task<LpfrInvoiceResult> IssueAsync(
        IReadOnlyList<TrainingLine> lines,
        TrainingPayment payment,
        CancellationToken cancellationToken = default) =>
        IssueSaleAsync(lines, payment, SandboxSaleType.Training, cancellationToken);

    public async Task<LpfrInvoiceResult> IssueSaleAsync(
        IReadOnlyList<TrainingLine> lines,
        TrainingPayment payment,
        SandboxSaleType invoiceType,
        CancellationToken cancellationToken = default)
    {
        // Enum.IsDefined rejects integers cast to the enum. Any type other than Training is
        // allowed only when the base URI is the sandbox endpoint.
        if (!Enum.IsDefined(invoiceType) || (invoiceType != SandboxSaleType.Training && !IsSandbox))
            throw new InvalidOperationException(
                "Izabrani tip računa dostupan je na razvojnom L-PFR-u.");
        // A pending attempt blocks a new sale before any validation or device call, so an unknown
        // outcome must be resolved through RecoverAsync first.
        if (journal.Pending is { } pending) throw new OutcomeUnknownException(pending.RequestId);
        if (!Enum.IsDefined(payment) || lines.Count is < 1 or > 100)
            throw new InvalidOperationException("Unesite stavke i izaberite način plaćanja.");

        foreach (var line in lines)
        {
            // Quantity must have at most three decimals and price at most two, so 1.2345 fails
            // because rounding gives 1.235. The line Amount is only required to be positive here.
            if (string.IsNullOrWhiteSpace(line.Name) || line.Name.Length > 100 ||
                line.Name.Any(char.IsControl) ||
                line.Quantity is < 0.001m or > 99999999999.999m ||
                decimal.Round(line.Quantity, 3) != line.Quantity ||
                line.UnitPrice is <= 0 or > 999999999999.99m ||
                decimal.Round(line.UnitPrice, 2) != line.UnitPrice ||
                line.Amount <= 0)
                throw new InvalidOperationException("Proverite naziv stavke, količinu i cenu.");
        }

        var status = await device.GetStatusAsync(cancellationToken);
        // A PIN request or any of the listed general status codes stops the sale before anything
        // is journaled.
        if (status.IsPinRequired || status.GeneralStatusCodes.Intersect(["1300", "1500", "2110", "2210"]).Any())
            throw new InvalidOperationException("L-PFR zahteva karticu ili PIN. Proverite stanje uređaja.");
        if (string.IsNullOrWhiteSpace(status.Uid) || status.CurrentTaxRates is null)
            throw new InvalidOperationException("L-PFR nije vratio identitet kartice i važeće poreske oznake.");
        // Labels are compared ordinally, so a line's tax label must match a current device label
        // exactly, case included.
        var labels = status.CurrentTaxRates.TaxCategories
            .SelectMany(category => category.TaxRates)
            .Select(rate => rate.Label)
            .ToHashSet(StringComparer.Ordinal);
        if (lines.Any(line => !labels.Contains(line.TaxLabel)))
            throw new InvalidOperationException("Izaberite poreske oznake iz aktuelnog statusa L-PFR-a.");

        // The summed line amounts become the expected total that Finish later compares with the
        // signed TotalAmount.
        var total = lines.Sum(line => line.Amount);
        if (total > 999999999999.99m)
            throw new InvalidOperationException("Ukupan iznos je iznad podržane granice.");

        // For Proforma the payment amount is sent as 0. The retained total stays the line sum, and
        // item names are trimmed.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            invoiceType = (int)invoiceType,
            transactionType = (int)TransactionKind.Sale,
            payment = new[] { new { amount = invoiceType == SandboxSaleType.Proforma ? 0m : total, paymentType = (int)payment } },
            items = lines.Select(line => new { name = line.Name.Trim(), quantity = line.Quantity, unitPrice = line.UnitPrice, labels = new[] { line.TaxLabel }, totalAmount = line.Amount }),
        }, Json);

        return await SubmitAsync(status.Uid, total, payload, cancellationToken);
    }

    /// <summary>
    /// The sandbox is recognised only by an exact host, plain HTTP and port 8888.
    /// </summary>
    private bool IsSandbox =>
        apiBase.IdnHost == "devesdc.sandbox.suf.purs.gov.rs" &&
        apiBase.Scheme == Uri.UriSchemeHttp && apiBase.Port == 8888;

    /// <summary>Issues a related invoice against the unchanged signed original (spec section 7).</summary>
    public async Task<LpfrInvoiceResult> IssueRelatedAsync(
        SavedLpfrInvoice original, bool copy, string? buyerId,
        CancellationToken cancellationToken = default)
    {
        // Related invoices are allowed only on the sandbox and only for attempts recorded under
        // this instance's device identity.
        if (!IsSandbox || original.Attempt.Device != deviceId)
            throw new InvalidOperationException("Izaberite sačuvani račun sa ovog razvojnog L-PFR-a.");
        using var json = JsonDocument.Parse(original.Attempt.RequestBody);
        var source = json.RootElement;
        var kind = source.GetProperty("invoiceType").GetInt32();
        var transaction = source.GetProperty("transactionType").GetInt32();
        // Because || binds tighter than ?:, a copy needs a Normal original. A refund needs a Sale
        // original whose invoice type is a defined SandboxSaleType.
        if (copy ? kind != (int)InvoiceKind.Normal : transaction != (int)TransactionKind.Sale ||
            !Enum.IsDefined((SandboxSaleType)kind))
            throw new InvalidOperationException("Izabrani račun ne podržava ovu radnju.");
        // Refunds of Normal or Advance originals need a buyer ID of two digits, a colon and 1 to
        // 17 letters, digits or hyphens, such as "10:123456789".
        if (!copy && kind is (int)InvoiceKind.Normal or (int)InvoiceKind.Advance && (buyerId is null ||
            !Regex.IsMatch(buyerId, "\\A[0-9]{2}:[A-Za-z0-9-]{1,17}\\z")))
            throw new InvalidOperationException("Za refundaciju unesite ID kupca u obliku šifra:broj.");

        var status = await device.GetStatusAsync(cancellationToken);
        // The card currently in the device must be the one whose UID was recorded with the
        // original attempt.
        if (status.IsPinRequired || status.GeneralStatusCodes.Intersect(["1300", "1500", "2110", "2210"]).Any() ||
            status.Uid != original.Attempt.CardUid)
            throw new InvalidOperationException("Stavite i otključajte karticu sa kojom je izdat originalni račun.");
        if (status.CurrentTaxRates is null)
            throw new InvalidOperationException("L-PFR nije vratio važeće poreske oznake.");
        var currentLabels = status.CurrentTaxRates.TaxCategories.SelectMany(category => category.TaxRates)
            .Select(rate => rate.Label).ToHashSet(StringComparer.Ordinal);
        // Every label stored in the original request must still be among the device's current
        // labels.
        if (source.GetProperty("items").EnumerateArray().SelectMany(item => item.GetProperty("labels").EnumerateArray())
            .Any(label => !currentLabels.Contains(label.GetString() ?? "")))
            throw new InvalidOperationException("Proverite poreske oznake originalnog računa na razvojnom L-PFR-u.");

        // Items and payment are copied as JSON elements from the original request. A copy keeps
        // the original transaction type, while a refund keeps the original invoice type with a
        // Refund transaction.
        var body = new Dictionary<string, object?>
        {
            ["invoiceType"] = copy ? (int)InvoiceKind.Copy : kind,
            ["transactionType"] = copy ? transaction : (int)TransactionKind.Refund,
            ["referentDocumentNumber"] = original.Receipt.InvoiceNumber,
            ["referentDocumentDT"] = original.Receipt.SdcDateTime,
            ["items"] = source.GetProperty("items"),
            ["payment"] = source.GetProperty("payment"),
        };
        // An explicitly passed buyer ID takes precedence, and otherwise the original request's
        // buyerId, if present, is carried over.
        if (buyerId is not null) body["buyerId"] = buyerId;
        else if (source.TryGetProperty("buyerId", out var requestBuyer)) body["buyerId"] = requestBuyer;
        var payload = JsonSerializer.SerializeToUtf8Bytes(body, Json);
        // The original attempt's total is reused, so Finish expects the related invoice to be
        // signed for that same amount.
        return await SubmitAsync(status.Uid, original.Attempt.Total, payload, cancellationToken);
    }

    private async Task<LpfrInvoiceResult> SubmitAsync(string uid, decimal total, byte[] payload,
        CancellationToken cancellationToken)
    {
        // The pending check is repeated here because awaits in the caller allow another attempt to
        // begin in between.
        if (journal.Pending is { } pending) throw new OutcomeUnknownException(pending.RequestId);

        // AttentionAsync runs before the attempt is created, so a failure there leaves nothing
        // pending.
        await device.AttentionAsync(cancellationToken);
        var attempt = new TrainingAttempt(Guid.NewGuid().ToString("N"), deviceId, uid, total, payload);
        // The attempt is journaled before sending, so a crash or lost response after sending still
        // leaves a record to recover from.
        journal.Begin(attempt);

        try
        {
            // If Finish rejects the response with InvalidDataException, IsUnconfirmed catches it
            // too, and journal.Complete is never called.
            return Finish(attempt, await device.SendInvoiceAsync(attempt.RequestId, payload, cancellationToken));
        }
        catch (Exception error) when (IsUnconfirmed(error))
        {
            // A network failure is not proof that L-PFR did not consume the request.
            // Keep it pending; never delete, replace, or re-issue.
            throw new OutcomeUnknownException(attempt.RequestId);
        }
    }

    /// <summary>
    /// Checks an unconfirmed attempt: a saved result, or the last signed invoice the same card
    /// reports for the same request, completes it; otherwise the outcome stays unknown.
    /// </summary>
    public async Task<LpfrInvoiceResult> RecoverAsync(CancellationToken cancellationToken = default)
    {
        // Recovery works only on the single attempt the journal holds as pending.
        var attempt = journal.Pending ?? throw new InvalidOperationException("Nema računa za proveru.");
        if (!string.Equals(attempt.Device, deviceId, StringComparison.Ordinal))
            throw new InvalidOperationException("Za proveru izaberite isti L-PFR na kom je započet račun.");
        try
        {
            // A result already saved under this request ID completes the attempt without
            // contacting the device.
            if (journal.FindSaved(attempt.RequestId) is { } saved) return Finish(attempt, saved);
            var current = await device.GetStatusAsync(cancellationToken);
            // The device can report the last signed invoice only for the card that signed it, so
            // the attempt's card must be inserted.
            if (!string.Equals(current.Uid, attempt.CardUid, StringComparison.Ordinal))
                throw new InvalidOperationException("Za proveru računa vratite istu karticu u L-PFR.");
            if (await device.FindLastSignedInvoiceAsync(attempt.RequestId, cancellationToken) is { } found)
                return Finish(attempt, found);
            // Neither a saved nor a device-reported result exists, so the attempt remains pending
            // and unknown.
            throw new OutcomeUnknownException(attempt.RequestId);
        }
        catch (Exception error) when (IsUnconfirmed(error))
        {
            throw new OutcomeUnknownException(attempt.RequestId);
        }
    }

    /// <summary>
    /// These exception types mean the outcome cannot be proven either way, including cancellation
    /// and the InvalidDataException that Finish throws.
    /// </summary>
    private static bool IsUnconfirmed(Exception error) => error is HttpRequestException or IOException
        or InvalidDataException or JsonException or OperationCanceledException or UnauthorizedAccessException
        or System.Security.Cryptography.CryptographicException;

    /// <summary>
    /// Retains a document only when the signature is complete, made by the same card and for
    /// the same total, with a journal, a QR code and an HTTPS verification URL.
    /// </summary>
    private LpfrInvoiceResult Finish(TrainingAttempt attempt, LpfrInvoiceResult signed)
    {
        // Every condition must hold: a complete signature, the same total and signing card, a
        // non-blank journal and QR code, and an absolute HTTPS verification URL.
        if (!signed.IsComplete || signed.TotalAmount != attempt.Total ||
            !string.Equals(signed.SignedBy, attempt.CardUid, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(signed.Journal) ||
            string.IsNullOrWhiteSpace(signed.VerificationQrCode) ||
            !Uri.TryCreate(signed.VerificationUrl, UriKind.Absolute, out var verificationUri) ||
            verificationUri.Scheme != Uri.UriSchemeHttps
        ) throw new InvalidDataException("L-PFR odgovor nije dovoljan za potvrdu računa.");
        // The journal records the attempt as complete only after all checks pass.
        journal.Complete(attempt, signed);
        return signed;
    }
}
