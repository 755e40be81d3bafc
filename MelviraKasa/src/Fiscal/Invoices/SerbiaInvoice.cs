/*
 * Validates the two buyer fields of an invoice, the buyer ID and the optional cost-center field,
 * and collects per-field error messages. Both validators split a "code:value" string with the same
 * regex and look the code up in a fixed code table. They then check the value by a rule chosen by
 * the code, such as the PIB check digit, a 13-digit number, a PIB:JBKJS pair or a date period.
 * Each validator returns null on success or a Serbian message. InvoiceErrors gathers such messages
 * by field name and raises them together as one InvalidInvoiceException.
 */
using System.Text.RegularExpressions;
using System.CodeDom.Compiler;

namespace Melvira.Kasa.Fiscal.Invoices;

/// <summary>
/// The buyer-identification selector of spec section 3.15: every legal basis for
/// identifying the buyer, including the foreign tax ID selection (40).
/// </summary>
public static partial class BuyerIdentification
{
    /// <summary>
    /// Keys are two-digit strings, the same shape Format() captures in its first group, and the
    /// values are the display labels for each code.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> BuyerCodes =
        new Dictionary<string, string>
        {
            ["10"] = "PIB kupca",
            ["11"] = "JMBG",
            ["12"] = "PIB i JBKJS kupca (PIB:JBKJS)",
            ["13"] = "Broj penzionerske kartice",
            ["20"] = "Broj lične karte",
            ["21"] = "Broj izbegličke legitimacije",
            ["22"] = "EBS (stranac sa prijavljenim boravkom)",
            ["23"] = "Broj pasoša (domaće fizičko lice)",
            ["30"] = "Broj pasoša (strano fizičko lice)",
            ["31"] = "Broj diplomatske legitimacije/LK",
            ["32"] = "Broj lične karte MKD",
            ["33"] = "Broj lične karte MNE",
            ["34"] = "Broj lične karte ALB",
            ["35"] = "Broj lične karte BIH",
            ["36"] = "Broj lične karte po Odluci (EU, CH, NO, IS)",
            ["40"] = "Poreski ID iz strane države (TIN)",
        };

    /// <summary>
    /// Valid codes for the optional cost-center field, a separate table from BuyerCodes.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> CostCenterCodes =
        new Dictionary<string, string>
        {
            ["20"] = "Broj SNPDV",
            ["21"] = "Broj LNPDV",
            ["30"] = "Broj PPO-PDV",
            ["31"] = "Broj ZPPO-PDV",
            ["32"] = "Broj MPPO-PDV",
            ["33"] = "Broj IPPO-PDV",
            ["50"] = "Broj korporacijske kartice",
            ["60"] = "Period refundacije prometa korporacijskim karticama",
        };

    /// <summary>Corporate-card sale buyer selection (spec 3.15.4).</summary>
    public const string CorporateCard = "50";

    /// <summary>Corporate-card refund period cost-center selection (spec 3.15.5).</summary>
    public const string CorporateRefundPeriod = "60";

    /// <summary>
    /// Counts Unicode scalar values, so a character stored as a surrogate pair counts once toward
    /// the 20- or 50-character limit.
    /// </summary>
    private static int Length(string value) => value.EnumerateRunes().Count();

    public static string? BuyerIdError(string value)
    {
        // Format requires exactly two digits, a colon and at least one more character, and
        // Singleline lets the value part span newlines. For example, "10:123456789" gives code
        // "10" and value "123456789".
        var match = Format().Match(value);
        if (Length(value) > 20 || !match.Success)
            return "ID kupca je u obliku „šifra:broj“ (npr. 10:123456789), najviše 20 znakova.";
        var code = match.Groups[1].Value;
        var digits = match.Groups[2].Value;
        // A code with the right shape but absent from the table, such as "99", is reported
        // separately from a malformed value.
        if (!BuyerCodes.ContainsKey(code))
            return $"Šifra ID-a kupca {code} ne postoji u šifarniku Poreske uprave.";
        // Codes 10, 11 and 12 have their own rules, and every other listed code falls back to the
        // generic document-number pattern.
        return code switch
        {
            "10" => Invoices.Pib.IsValid(digits) ? null : "PIB kupca nije ispravan.",
            "11" => Jmbg().IsMatch(digits) ? null : "JMBG ima 13 cifara.",
            "12" => PibJbkjs().Match(digits) is { Success: true } pair && Invoices.Pib.IsValid(pair.Groups[1].Value)
                ? null : "Za šifru 12 unosi se PIB:JBKJS (9 cifara ispravnog PIB-a, dvotačka, 5 cifara JBKJS).",
            _ => Document().IsMatch(digits) ? null : "Broj dokumenta kupca sadrži nedozvoljene znakove.",
        };
    }

    public static string? CostCenterError(string value)
    {
        var match = Format().Match(value);
        if (Length(value) > 50 || !match.Success)
            return "Opciono polje kupca je u obliku „šifra:vrednost“, najviše 50 znakova.";
        var code = match.Groups[1].Value;
        var text = match.Groups[2].Value;
        if (!CostCenterCodes.ContainsKey(code))
            return $"Šifra opcionog polja kupca {code} ne postoji u šifarniku Poreske uprave.";
        // Code 60 is the only cost-center code whose value is parsed as a date range.
        if (code == CorporateRefundPeriod)
            return IsPeriod(text) ? null : "Za šifru 60 unosi se period ddmmgggg_ddmmgggg (npr. 60:01032022_31032022).";
        return Document().IsMatch(text) ? null : "Vrednost opcionog polja kupca sadrži nedozvoljene znakove.";
    }

    /// <summary>The official code part, e.g. "10" for 10:123456789.</summary>
    public static string Code(string value) => value[..2];

    /// <summary>Spec example dates are ddmmgggg_ddmmgggg; reversed periods are rejected.</summary>
    private static bool IsPeriod(string value)
    {
        // The period check traced on "01032022_31032022" parses 1 March 2022 and 31 March 2022 and
        // accepts because from <= to. An equal start and end also pass, while "31022022" fails
        // TryParseExact.
        var match = Period().Match(value);
        return match.Success
            && DateOnly.TryParseExact(match.Groups[1].Value, "ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var from)
            && DateOnly.TryParseExact(match.Groups[2].Value, "ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var to) && from <= to;
    }

    [GeneratedRegex(@"^(\d{2}):(.+)$", RegexOptions.Singleline)] private static partial Regex Format();
    [GeneratedRegex(@"^\d{13}\z")] private static partial Regex Jmbg();
    [GeneratedRegex(@"^(\d{9}):(\d{5})\z")] private static partial Regex PibJbkjs();
    /// <summary>
    /// The first character must be a letter or digit, and the rest may add '-', '/' and '.'.
    /// "AB-12/3.4" passes, while "-12" and "A B" fail.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9\-/.]*\z")] private static partial Regex Document();
    [GeneratedRegex(@"^(\d{8})_(\d{8})\z")] private static partial Regex Period();
}

/// <summary>The PIB check-digit rule.</summary>
public static class Pib
{
    public static bool IsValid(string value)
    {
        // Only nine ASCII digits reach the checksum, so full-width or other Unicode digits are
        // rejected here.
        if (value.Length != 9 || !value.All(char.IsAsciiDigit)) return false;
        var carry = 10;
        for (var index = 0; index < 8; index++)
        {
            // Each of the first eight digits is folded into a running value. A zero remainder
            // becomes 10 so it still contributes when doubled mod 11.
            var sum = (carry + (value[index] - '0')) % 10;
            if (sum == 0) sum = 10;
            carry = (2 * sum) % 11;
        }

        // The check digit is (11 - carry) mod 10. Tracing "10000000", carry ends at 3, so the
        // ninth digit must be 8, which makes "100000008" valid. A final carry of 1 maps to check
        // digit 0.
        return (11 - carry) % 10 == value[8] - '0';
    }
}

/// <summary>
/// Accumulates validation messages keyed by field so several problems can be reported at once
/// instead of stopping at the first.
/// </summary>
public sealed class InvoiceErrors
{
    private readonly Dictionary<string, List<string>> errors = new();

    public bool Any => errors.Count > 0;

    public bool Has(string field) => errors.ContainsKey(field);

    public void Add(string field, string message)
    {
        // The first message for a field creates its list, and later messages for the same field
        // append to it.
        if (!errors.TryGetValue(field, out var list)) errors[field] = list = [];
        list.Add(message);
    }

    /// <summary>
    /// Folds the per-field messages of an already-thrown InvalidInvoiceException into this
    /// collector.
    /// </summary>
    public void Merge(InvalidInvoiceException exception)
    {
        foreach (var (field, messages) in exception.Errors)
            foreach (var message in messages) Add(field, message);
    }

    /// <summary>
    /// Throws only when at least one message was added, and otherwise does nothing.
    /// </summary>
    public void ThrowIfAny()
    {
        if (Any) throw new InvalidInvoiceException(
            errors.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value));
    }
}

public sealed class InvalidInvoiceException : Exception
{
    /// <summary>
    /// The exception message joins all messages from every field with spaces, while Errors keeps
    /// them grouped by field.
    /// </summary>
    public InvalidInvoiceException(IReadOnlyDictionary<string, IReadOnlyList<string>> errors)
        : base(string.Join(" ", errors.Values.SelectMany(messages => messages))) => Errors = errors;

    public IReadOnlyDictionary<string, IReadOnlyList<string>> Errors { get; }
}
