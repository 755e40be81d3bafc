using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melvira.Kasa.Fiscal.Pfr.V3;

/// <summary>Tax category — named bucket of rates.</summary>
public sealed record LpfrTaxCategory(
    [property: JsonRequired] string Name,
    [property: JsonRequired] IReadOnlyList<LpfrTaxRate> TaxRates,
    int CategoryType = 0);

/// <summary>Single tax rate entry identified by its label.</summary>
public sealed record LpfrTaxRate(
    [property: JsonRequired] string Label,
    [property: JsonRequired] decimal Rate);

/// <summary>Result of submitting a PIN.</summary>
public sealed record LpfrPinResult(string Code)
{
    /// <summary>True when PIN accepted.</summary>
    public bool Accepted => Code == "0100";

    /// <summary>True when PIN incorrect.</summary>
    public bool Incorrect => Code == "2100";

    /// <summary>True when the card is locked.</summary>
    public bool CardLocked => Code == "2110";
}

/// <summary>
/// Result of a signed invoice submission.
/// </summary>
/// <param name="InvoiceNumber">Invoice number assigned by the signing service.</param>
/// <param name="SdcDateTime">Server-side timestamp string.</param>
/// <param name="InvoiceCounter">Submission counter.</param>
/// <param name="SignedBy">Signing unit.</param>
/// <param name="EncryptedInternalData">Anti-forgery blob that goes on the receipt.</param>
/// <param name="TotalAmount">Bill total echoed back; null when omitted.</param>
/// <param name="VerificationUrl">Public verification URL.</param>
/// <param name="VerificationQrCode">Mapped from <c>verificationQRCode</c>.</param>
/// <param name="Journal">Journal text returned by the service.</param>
public sealed record LpfrInvoiceResult(
    [property: JsonRequired] string InvoiceNumber,
    [property: JsonRequired] string SdcDateTime,
    [property: JsonRequired] string InvoiceCounter,
    [property: JsonRequired] string SignedBy,
    [property: JsonRequired] string EncryptedInternalData,
    decimal? TotalAmount,
    string? VerificationUrl,
    [property: JsonPropertyName("verificationQRCode")] string? VerificationQrCode,
    string? Journal)
{
    /// <summary>Raw response body, set after the result is constructed.</summary>
    public string? RawJson { get; init; }

    /// <summary>
    /// True when the four core text fields are populated AND SdcDateTime parses as a
    /// DateTimeOffset.
    /// </summary>
    internal bool IsComplete =>
        !string.IsNullOrWhiteSpace(InvoiceNumber)
        && !string.IsNullOrWhiteSpace(InvoiceCounter)
        && !string.IsNullOrWhiteSpace(SignedBy)
        && !string.IsNullOrWhiteSpace(EncryptedInternalData)
        && DateTimeOffset.TryParse(SdcDateTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);
}

/// <summary>One line of a training invoice.</summary>
public sealed record TrainingLine(
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    string TaxLabel)
{
    /// <summary>Quantity × UnitPrice, rounded to 2 dp with midpoints away from zero.</summary>
    public decimal Amount => decimal.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);
}

/// <summary>
/// Bundle of a training request's id, device, card, total and request bytes.
/// </summary>
public sealed record TrainingAttempt(
    string RequestId,
    string Device,
    string CardUid,
    decimal Total,
    byte[] RequestBody);

/// <summary>The rate group in force: the status's currentTaxRates.</summary>
public sealed record LpfrTaxRateGroup(
    [property: JsonRequired] int GroupId,
    [property: JsonRequired] IReadOnlyList<LpfrTaxCategory> TaxCategories);

/// <summary>categoryType codes of a tax category.</summary>
public static class LpfrTaxClass
{
    public const int VatRate = 0;
    public const int AmountSpecificExcises = 2;
}

/// <summary>The L-PFR status: card, general status codes and the rates in force.</summary>
public sealed record LpfrStatus(
    bool IsPinRequired,
    [property: JsonRequired, JsonPropertyName("gsc")] IReadOnlyList<string> GeneralStatusCodes,
    string? Uid,
    LpfrTaxRateGroup? CurrentTaxRates);

/// <summary>paymentType codes offered by the training window.</summary>
public enum TrainingPayment { Cash = 1, Card = 2, Voucher = 5 }

/// <summary>invoiceType codes of a sandbox sale.</summary>
public enum SandboxSaleType { Normal = 0, Proforma = 1, Training = 3 }
