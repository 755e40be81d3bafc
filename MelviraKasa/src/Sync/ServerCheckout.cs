/*
 * Issues fiscal receipts through the server's invoice API and records each attempt in the receipt
 * journal. IssueAsync will not start while an attempt is still pending. It records a new attempt
 * under a fresh request id before sending, then maps the HTTP status to a finished receipt, a
 * rejection or an unknown outcome. RecoverAsync looks up the pending attempt by that request id
 * and settles it the same way. An unknown outcome leaves the attempt pending, so further issuing
 * is blocked until recovery resolves it.
 */
using System.Globalization;
using Melvira.Kasa.Fiscal.Invoices;
using Melvira.Kasa.Fiscal.Pfr.V3;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Melvira.Kasa.Sync;

/// <summary>
/// The server's checkout endpoint, behind the same interface as the local
/// signer.
/// </summary>
public sealed class ServerCheckout : IKasaCheckout
{
    /// <summary>
    /// Written as the device id of every attempt begun here. RecoverAsync checks it to tell server
    /// attempts from L-PFR ones. Finish also uses it as the fallback device id.
    /// </summary>
    public const string Vpfr = "V-PFR";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, which is how Wire's Status
    /// and Journal bind without attributes.
    /// </summary>
    private static readonly JsonSerializerOptions Web =
        new(JsonSerializerDefaults.Web);

    private DeviceApi api;
    private string token;

    private IReceiptJournal journal;
    private TimeProvider clock;

    public ServerCheckout(
        DeviceApi api, string token, IReceiptJournal journal, TimeProvider clock
    )
    {
        this.api = api;
        this.token = token;

        this.journal = journal;
        this.clock = clock;
    }

    public ReferentDocument? ReferentFor(IssuedReceipt original)
        => JournalReferent.For(journal, original);

    public async Task<IssuedReceipt> IssueAsync(
        InvoiceDraft draft,
        ReferentDocument? referent,
        string? cashierId,
        CancellationToken cancellationToken = default
    )
    {
        // A pending attempt is a receipt whose outcome was never settled. Its request id is
        // rethrown so the caller goes to recovery instead of risking a second receipt.
        if (journal.Pending is { } pending)
        {
            throw new OutcomeUnknownException(pending.RequestId);
        }
        if (cashierId is null)
        {
            throw new InvalidOperationException("Prijavite se PIN-om pre izdavanja računa.");
        }

        // The "N" format gives 32 hex digits with no hyphens. The same id goes out as external_id,
        // so recovery can find this exact invoice.
        var requestId = Guid.NewGuid().ToString("N");
        // Each line's amount is the unit price rounded to 2 places, times quantity, rounded again,
        // minus the discount. For example, 10.00 × 1.5 = 15.00, minus 2 gives 13.00.
        var attempt = new IssueAttempt(
            requestId, Vpfr, Vpfr,
            draft.Kind, draft.Transaction,
            draft.Lines.Sum(l => InvoiceRules.Round(InvoiceRules.Round(l.UnitPrice, 2) * l.Quantity, 2) - (l.Discount ?? 0m)),
            JournalRecord(draft, referent),
            cashierId, clock.GetUtcNow(),
            draft.Lines.Select(l => l.ProductId).ToList()
        );
        // The attempt is journaled before the request is sent. A timeout or crash after sending
        // then still leaves a pending record for RecoverAsync.
        journal.Begin(attempt);

        (HttpStatusCode Status, string Body) response;
        try
        {
            // Only exception types accepted by IsUnconfirmed become an unknown outcome. Any other
            // exception propagates with the attempt still pending.
            response = await api.SendInvoiceAsync(
                token, Payload(attempt.RequestId, cashierId, draft, referent),
                cancellationToken
            );
        }
        catch (Exception error) when (IsUnconfirmed(error))
        {
            throw new OutcomeUnknownException(attempt.RequestId);
        }

        // 201 is the only success. The listed client errors and 503 are final rejections that
        // close the attempt. 202 and every unlisted status keep the outcome unknown.
        return response.Status switch
        {
            HttpStatusCode.Created => Finish(attempt, response.Body),
            HttpStatusCode.Accepted
                => throw new OutcomeUnknownException(attempt.RequestId),
            HttpStatusCode.BadRequest
                or HttpStatusCode.Unauthorized
                or HttpStatusCode.Forbidden
                or HttpStatusCode.Conflict
                or HttpStatusCode.UnprocessableEntity
                or HttpStatusCode.TooManyRequests
                or HttpStatusCode.ServiceUnavailable
                => throw Rejected(attempt, response.Status, response.Body),
            _ => throw new OutcomeUnknownException(attempt.RequestId),
        };
    }

    public async Task<IssuedReceipt> RecoverAsync(CancellationToken cancellationToken = default)
    {
        // With nothing pending there is nothing to look up, so recovery refuses rather than
        // querying the server.
        var attempt = journal.Pending
            ?? throw new InvalidOperationException("Nema računa za proveru.");

        // The server only knows attempts sent from this class. An attempt begun on an L-PFR has to
        // be settled on that device.
        if (attempt.DeviceId != Vpfr)
        {
            throw new InvalidOperationException(
                "Račun je započet na L-PFR-u; proverite ga na istom L-PFR-u."
            );
        }

        (HttpStatusCode Status, string Body) response;
        try
        {
            response = await api.FindInvoiceAsync(token, attempt.RequestId, cancellationToken);
        }
        catch (Exception error) when (IsUnconfirmed(error))
        {
            throw new OutcomeUnknownException(attempt.RequestId);
        }

        // A 404 means the server never received this external id. The attempt is rejected in the
        // journal and the cashier is told to issue again.
        if (response.Status == HttpStatusCode.NotFound)
        {
            const string Gone = "Server nije primio račun. Račun NIJE izdat; izdajte ga ponovo.";
            journal.Reject(attempt, Gone);
            throw new PfrRejectedException(Gone);
        }
        if (response.Status != HttpStatusCode.OK)
        {
            throw new OutcomeUnknownException(attempt.RequestId);
        }

        using var document = JsonDocument.Parse(response.Body);
        // An "issued" status hands the whole body to Finish, so the lookup response must have the
        // same data envelope as the 201 from issuing. Cancelled or rejected invoices are closed
        // through Rejected as a 409, which falls back to "(409)" when the body has no message.
        return document.RootElement.GetProperty("data").GetProperty("status").GetString() switch
        {
            "issued" => Finish(attempt, response.Body),
            "cancelled" or "rejected"
                => throw Rejected(attempt, HttpStatusCode.Conflict, response.Body),
            _ => throw new OutcomeUnknownException(attempt.RequestId),
        };
    }

    /// <summary>
    /// Builds the compact JSON stored with the attempt. It uses numeric enum values and camelCase
    /// names, while the request built by Payload uses snake_case and string codes.
    /// </summary>
    internal static string JournalRecord(InvoiceDraft draft, ReferentDocument? referent)
        => new JsonObject
        {
            ["invoiceType"] = (int)draft.Kind,
            ["transactionType"] = (int)draft.Transaction,
            ["cashier"] = draft.Cashier,
            ["buyerId"] = draft.BuyerId,
            ["referentDocumentNumber"] = referent?.Number,
            ["referentDocumentDT"] = referent?.SdcDateTime,

            ["items"] = new JsonArray(draft.Lines.Select(l => new JsonObject
            {
                ["name"] = l.Name,
                ["quantity"] = l.Quantity,
                ["unitPrice"] = l.UnitPrice,
                ["labels"] = new JsonArray(l.Labels.Select(x => JsonValue.Create(x)).ToArray()),
                ["gtin"] = l.Gtin,
            }).ToArray()),
            ["payment"] = new JsonArray(draft.Payments.Select(p => new JsonObject
            {
                ["paymentType"] = (int)p.Kind,
                ["amount"] = p.Amount,
            }).ToArray()),
        }.ToJsonString();

    /// <summary>
    /// Decimals are sent as invariant strings. Quantity keeps up to 3 decimals (2 → "2", 1.5 →
    /// "1.5"). Unit price keeps 2 to 4 decimals (3 → "3.00", 1.23456 → "1.2346"). Discount and
    /// payment amounts use exactly 2. Any invoice kind beyond the four named becomes "advance", any
    /// transaction other than Sale becomes "refund", and unnamed payment kinds become "other".
    /// advance_paid_at carries a colon-separated UTC offset.
    /// </summary>
    internal static Dictionary<string, object?> Payload(
        string requestId, string cashierId, InvoiceDraft draft,
        ReferentDocument? referent
    ) => new()
    {
        ["external_id"] = requestId,
        ["cashier_id"] = cashierId,
        ["invoice_type"] = draft.Kind switch
        {
            InvoiceKind.Normal => "normal",
            InvoiceKind.Proforma => "proforma",
            InvoiceKind.Copy => "copy",
            InvoiceKind.Training => "training",
            _ => "advance",
        },
        ["transaction_type"] = draft.Transaction is TransactionKind.Sale ? "sale" : "refund",
        ["buyer_id"] = draft.BuyerId,
        ["buyer_cost_center_id"] = draft.BuyerCostCenterId,
        ["referent_document_number"] = referent?.Number,
        ["referent_document_dt"] = referent?.SdcDateTime,
        ["advance_paid_at"] = draft.AdvancePaidAt?.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
        ["items"] = draft.Lines.Select(l => new Dictionary<string, object?>
        {
            ["name"] = l.Name,
            ["gtin"] = l.Gtin,
            ["product_id"] = l.ProductId,
            ["quantity"] = l.Quantity.ToString("0.###", CultureInfo.InvariantCulture),
            ["unit_price"] = l.UnitPrice.ToString("0.00##", CultureInfo.InvariantCulture),
            ["discount"] = l.Discount?.ToString("0.00", CultureInfo.InvariantCulture),
            ["labels"] = l.Labels,
        }).ToList(),
        ["payments"] = draft.Payments.Select(p => new Dictionary<string, object?>
        {
            ["type"] = p.Kind switch
            {
                PaymentKind.Cash => "cash",
                PaymentKind.Card => "card",
                PaymentKind.Check => "check",
                PaymentKind.WireTransfer => "wire_transfer",
                PaymentKind.Voucher => "voucher",
                PaymentKind.MobileMoney => "mobile_money",
                _ => "other",
            },
            ["amount"] = p.Amount.ToString("0.00", CultureInfo.InvariantCulture),
        }).ToList(),
    };

    private IssuedReceipt Finish(IssueAttempt attempt, string body)
    {
        // A body that deserializes to null or has no data throws before the journal is touched, so
        // the attempt stays pending.
        var wire = JsonSerializer.Deserialize<Envelope>(body, Web)?.Data
            ?? throw new InvalidDataException("Prazan odgovor servera.");

        // Every field that carries the paper receipt must be present and
        // well-formed. A 201 the PFR cannot be read off is not a success: it
        // goes to recovery, where the receipt is fetched or the uncertainty
        // is shown, never to a cashier with half a receipt.
        if (
            wire.Status != "issued"
            || string.IsNullOrWhiteSpace(wire.InvoiceNumber)
            || string.IsNullOrWhiteSpace(wire.Journal)
            || string.IsNullOrWhiteSpace(wire.VerificationQrCode)
            || wire.SdcDateTime is null
            || !Uri.TryCreate(wire.VerificationUrl, UriKind.Absolute, out var verificationUrl)
            || verificationUrl.Scheme != Uri.UriSchemeHttps
            || !decimal.TryParse(wire.TotalAmount, NumberStyles.Number, CultureInfo.InvariantCulture, out var total)
        )
        {
            throw new InvalidDataException("Odgovor servera nije dovoljan za potvrdu računa.");
        }

        // An invoice number of exactly three hyphen-separated parts yields its middle part as the
        // device id. For example, "A-B-7" gives "B"; any other shape falls back to V-PFR. A
        // missing counter becomes an empty string, and RawJson keeps the full server body.
        var result = new LpfrInvoiceResult(
            wire.InvoiceNumber,
            wire.SdcDateTime,
            wire.InvoiceCounter ?? "",
            wire.InvoiceNumber.Split('-') is [_, { } id, _] ? id : Vpfr,
            Vpfr,
            total,
            wire.VerificationUrl,
            wire.VerificationQrCode,
            wire.Journal
        )
        { RawJson = body };

        // The receipt already exists on the server, so it is marked synced as soon as it is
        // completed.
        journal.Complete(attempt, result);
        journal.MarkSynced(attempt.RequestId);

        return new IssuedReceipt(attempt, result);
    }

    /// <summary>
    /// 401 and 429 get fixed messages. Other statuses use the server's own error text, else a
    /// generic message with the numeric code, such as "(422)". The rejection is journaled here and
    /// the exception returned, so the attempt is closed before the caller throws.
    /// </summary>
    private PfrRejectedException Rejected(IssueAttempt attempt, HttpStatusCode status, string body)
    {
        var message = status switch
        {
            HttpStatusCode.Unauthorized
                => "Kasa je opozvana u portalu. Obratite se vlasniku.",
            HttpStatusCode.TooManyRequests
                => "Previše računa u kratkom roku. Sačekajte minut.",
            _ => Message(body) ?? $"Server je odbio račun ({(int)status}).",
        };

        journal.Reject(attempt, message);

        return new PfrRejectedException(message);
    }

    /// <summary>
    /// Prefers the first element of the first non-empty array under "errors". It then falls back to
    /// a top-level "message", and returns null for a body that is not valid JSON.
    /// </summary>
    internal static string? Message(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("errors", out var errors)
                && errors.ValueKind == JsonValueKind.Object)
            {
                foreach (var field in errors.EnumerateObject())
                {
                    if (field.Value.ValueKind == JsonValueKind.Array
                        && field.Value.GetArrayLength() > 0)
                    {
                        return field.Value[0].GetString();
                    }
                }
            }

            return document.RootElement.TryGetProperty("message", out var message)
                ? message.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Transport and response failures after which the server may or may
    /// not have issued the receipt.
    /// </summary>
    private static bool IsUnconfirmed(Exception error)
        => error is HttpRequestException
            or IOException
            or InvalidDataException
            or JsonException
            or OperationCanceledException
            or UnauthorizedAccessException
            or CryptographicException;

    /// <summary>Only the data of the PFR response envelope is consumed here.</summary>
    private sealed record Envelope(Wire? Data);

    /// <summary>
    /// All values arrive as strings. TotalAmount is parsed as an invariant decimal and
    /// VerificationUrl must be an absolute https URI; both checks happen in Finish.
    /// </summary>
    private sealed record Wire(
        string Status,
        [property: JsonPropertyName("invoice_number")] string? InvoiceNumber,
        [property: JsonPropertyName("invoice_counter")] string? InvoiceCounter,
        [property: JsonPropertyName("sdc_date_time")] string? SdcDateTime,
        [property: JsonPropertyName("total_amount")] string? TotalAmount,
        [property: JsonPropertyName("verification_url")] string? VerificationUrl,
        [property: JsonPropertyName("verification_qr_code")] string? VerificationQrCode,
        string? Journal
    );
}
