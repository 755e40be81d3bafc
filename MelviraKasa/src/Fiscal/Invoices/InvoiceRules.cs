/*
 * Checks an invoice draft against rules for items, payments, the referent document, the buyer and
 * advances, then writes the JSON request body by hand. Prepare drives the checks. Items rounds
 * each line and keeps only the lines that pass, the Check methods add to one shared error
 * collector, and the tax breakdown is computed only from a clean item list. Errors are raised in
 * two rounds, so the field-length checks in CheckRequest run only on a draft that has passed every
 * other rule. Number, Round and Scale are shared by validation and serialization, so a change to
 * one affects both.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Melvira.Kasa.Fiscal.Pfr.V3;
using Melvira.Kasa.Fiscal.Tax;

namespace Melvira.Kasa.Fiscal.Invoices;

// Validates an invoice draft and builds the JSON request body for the fiscal processor.
// Every rule that fails is collected before anything is thrown.
public static partial class InvoiceRules
{
    /// <summary>
    /// A draft with more lines than this gets a single list-level error, and none of its lines are
    /// checked one by one.
    /// </summary>
    public const int MaxLines = 250;


    // Request text fields: none may be empty, and each has a maximum length.
    private static readonly (string Field, int Max)[] MaxLength =
    [
        ("cashier", 50),
        ("buyerId", 20),
        ("buyerCostCenterId", 50),
        ("invoiceNumber", 60),
        ("referentDocumentNumber", 50),
    ];

    // Dates are judged and written in Belgrade time.
    private static readonly TimeZoneInfo SerbiaZone =
        TimeZoneInfo.TryFindSystemTimeZoneById("Europe/Belgrade", out var zone)
            ? zone
            : TimeZoneInfo.FindSystemTimeZoneById("Central Europe Standard Time");

    /// <summary>
    /// Returns the JSON body, the sum of valid line totals, each line total in order, and the tax
    /// breakdown, or throws once the collected errors are raised. The caller's now is used only to
    /// judge the advance payment date.
    /// </summary>
    public static PreparedInvoice Prepare(
        InvoiceDraft draft, LpfrTaxRateGroup group, ReferentDocument? referent, DateTimeOffset now,
        string? melviraNumber = null)
    {
        var errors = new InvoiceErrors();

        var items = Items(draft, errors);
        // Only lines kept by Items are summed, so when some lines fail, the payment and referent
        // checks compare against a partial total and may add errors of their own.
        var total = items.Sum(i => i.TotalAmount);

        CheckPayments(draft, total, referent, errors);
        CheckReferent(draft, referent, total, errors);
        CheckBuyer(draft, errors);
        CheckAdvancePaidAt(draft, now, errors);
        CheckAdvanceItems(draft, errors);

        TaxBreakdown? tax = null;
        // Tax needs at least one kept item and no error under the key "items". A rejection from
        // the calculator is merged into the same collector so that it is reported with every other
        // error.
        if (items.Count > 0 && !errors.Has("items"))
        {
            try
            {
                tax = TaxCalculator.Calculate(group, items
                    .Select(i => new TaxableLine(i.Quantity, i.TotalAmount, i.Labels)).ToList());
            }
            catch (InvalidInvoiceException caught)
            {
                errors.Merge(caught);
            }
        }

        // Ensures the draft is rejected whenever no tax breakdown was produced, which the tax! in
        // the return relies on.
        if (tax is null && !errors.Any)
            errors.Add("items", "Račun nema ispravnih stavki.");

        errors.ThrowIfAny();
        // Field lengths are checked only after the first round has passed, so a draft that breaks
        // both kinds of rule reports only the first kind.
        CheckRequest(draft, referent, melviraNumber, errors);
        errors.ThrowIfAny();

        return new PreparedInvoice(
            Wire(draft, items, referent, melviraNumber), total,
            [.. items.Select(i => i.TotalAmount)], tax!);
    }

    /// <summary>
    /// Returns the lines that passed their checks, with the unit price rounded to 2 decimals and
    /// the total computed as round(price × quantity, 2). For example, a unit price of 1.005 and a
    /// quantity of 3 give a price of 1.01 and a total of 3.03.
    /// </summary>
    private static List<Item> Items(InvoiceDraft draft, InvoiceErrors errors)
    {
        var items = new List<Item>();

        if (draft.Lines.Count == 0)
        {
            errors.Add("items", "Račun mora imati bar jednu stavku.");
            return items;
        }
        if (draft.Lines.Count > MaxLines)
        {
            errors.Add("items", $"Račun može imati najviše {MaxLines} stavki.");
            return items;
        }

        for (var k = 0; k < draft.Lines.Count; k++)
        {
            var line = draft.Lines[k];
            var path = $"items.{k}";

            // A unit price with more than 4 decimals is the only error reported for that line: its
            // other fields are not checked and the line is dropped.
            if (Scale(line.UnitPrice) > 4)
                errors.Add($"{path}.unitPrice", "Cena ima najviše 4 decimale (zaokružuje se na 2).");
            else
            {
                if (line.Discount is { } discount && (discount < 0 || Scale(discount) > 2))
                    errors.Add($"{path}.discount", "Popust ne sme biti negativan i ima najviše 2 decimale.");

                var price = Round(line.UnitPrice, 2);
                var lineTotal = Round(price * line.Quantity, 2);

                // Each line is checked on its own; only valid lines are kept.
                var lineErrors = new InvoiceErrors();
                CheckItem(line, price, lineTotal, path, lineErrors);
                if (lineErrors.Any)
                {
                    // The line's errors are raised and caught so they can be passed to Merge,
                    // which takes the exception form.
                    try { lineErrors.ThrowIfAny(); }
                    catch (InvalidInvoiceException caught) { errors.Merge(caught); }
                }
                else
                    items.Add(new Item(line.Name, line.Quantity, price, line.Labels, lineTotal, line.Gtin));
            }
        }

        return items;
    }

    private static void CheckItem(
        DraftLine line, decimal price, decimal lineTotal, string path, InvoiceErrors errors)
    {
        // The length is counted in Unicode scalar values, so a surrogate pair counts as one. A
        // name made only of whitespace also fails.
        if (line.Name.EnumerateRunes().Count() is < 1 or > 2048 || line.Name.Trim().Length == 0)
            errors.Add($"{path}.name", "Naziv je obavezan (najviše 2048 znakova).");

        if (line.Gtin is not null && !Gtin().IsMatch(line.Gtin))
            errors.Add($"{path}.gtin", "GTIN ima 8 do 14 cifara.");

        // For example, 0.0005 fails both the minimum and the 3-decimal limit, while 0.001 passes.
        if (line.Quantity < 0.001m || Scale(line.Quantity) > 3)
            errors.Add($"{path}.quantity", "Količina je najmanje 0,001, sa najviše 3 decimale.");

        // These are the rounded values from Items, not the raw input.
        foreach (var (field, value) in new[] { ("unitPrice", price), ("totalAmount", lineTotal) })
        {
            if (value < 0 || Scale(value) > 4)
                errors.Add($"{path}.{field}", "Iznos ne sme biti negativan i ima najviše 4 decimale.");
        }

        if (line.Labels.Count == 0)
            errors.Add($"{path}.labels", "Stavka mora imati bar jednu poresku oznaku.");

        // Each label must be exactly one rune, so a label made of two letters, or an empty label,
        // fails.
        if (line.Labels.Any(label => label.EnumerateRunes().Count() != 1))
            errors.Add($"{path}.labels", "Poreska oznaka je jedan znak (npr. A, Ђ, Ж).");

        // Duplicates are compared ordinally, so "A" and "a" count as different labels. Several
        // label errors can be added under the same key.
        if (line.Labels.Distinct(StringComparer.Ordinal).Count() != line.Labels.Count)
            errors.Add($"{path}.labels", "Poreska oznaka se ne ponavlja na istoj stavci.");
    }

    /// <summary>
    /// Checks every payment amount, then compares the sum with the invoice total. Amounts that are
    /// negative or have more than 4 decimals get one message, and amounts with 3 or 4 decimals get
    /// a stricter one.
    /// </summary>
    private static void CheckPayments(
        InvoiceDraft draft, decimal total, ReferentDocument? referent, InvoiceErrors errors)
    {
        if (draft.Payments.Count == 0)
        {
            errors.Add("payments", "Račun mora imati bar jedno plaćanje.");
            return;
        }

        for (var k = 0; k < draft.Payments.Count; k++)
        {
            var amount = draft.Payments[k].Amount;
            if (amount < 0 || Scale(amount) > 4)
                errors.Add($"payments.{k}.amount", "Iznos plaćanja ne sme biti negativan i ima najviše 4 decimale.");
            else if (Scale(amount) > 2)
                errors.Add($"payments.{k}.amount", "Iznos plaćanja ima najviše 2 decimale.");
        }

        var paid = draft.Payments.Sum(p => p.Amount);

        // A final invoice after an internally refunded advance collects the total less that
        // advance; a proforma or a final invoice may otherwise be paid in part.
        var settlesRefund = draft.Kind == InvoiceKind.Normal
            && draft.Transaction == TransactionKind.Sale
            && referent is not null;
        // When advancePays is true, the payments may fall short of the total but must not exceed
        // it. Otherwise they must equal it exactly, because change is not entered.
        var advancePays = draft.Kind == InvoiceKind.Proforma || settlesRefund;

        // Applies only when the referent is flagged as an internally refunded advance and its
        // total is known. For example, with a total of 1200 and an advance of 1000, the payments
        // must sum to exactly 200. In every other case the ordinary rules below apply.
        if (settlesRefund && referent!.InternalAdvanceRefund && referent.Total is { } advanceTotal)
        {
            if (paid != total - advanceTotal)
                errors.Add("payments",
                    "Naplata konačnog računa mora biti jednaka ukupnom iznosu umanjenom za refundirani avans.");
        }
        else if (advancePays
            ? paid > total
            : paid != total)
            errors.Add("payments", advancePays
                ? $"Plaćeno ({Money(paid)}) je više od iznosa računa ({Money(total)})."
                : $"Zbir plaćanja ({Money(paid)}) mora biti jednak iznosu računa ({Money(total)}); kusur se ne unosi.");
    }

    /// <summary>
    /// A referent is required for refunds and copies. When one is present, its number format, its
    /// kind and transaction, and its amounts are checked against the draft.
    /// </summary>
    private static void CheckReferent(
        InvoiceDraft draft, ReferentDocument? referent, decimal total, InvoiceErrors errors)
    {
        var kind = draft.Kind;
        var transaction = draft.Transaction;

        var required = transaction == TransactionKind.Refund || kind == InvoiceKind.Copy;
        if (referent is null)
        {
            if (required)
                errors.Add(
                    "referentDocumentNumber",
                    "Refundacija i kopija moraju imati referentni dokument (broj računa PFR-a).");
            return;
        }

        // The number must be two groups of exactly 8 letters or digits, then a positive integer
        // with no leading zero: "-7" passes and "-07" fails.
        if (!ReferentNumber().IsMatch(referent.Number))
            errors.Add("referentDocumentNumber", "Broj referentnog računa je u obliku XXXXXXXX-XXXXXXXX-broj.");

        // A training or proforma sale carries no referent.
        if (kind is InvoiceKind.Training or InvoiceKind.Proforma && transaction == TransactionKind.Sale)
        {
            errors.Add("referentDocumentNumber", "Ova vrsta računa nema referentni dokument.");
            return;
        }

        // When the referent's kind, transaction or total is unknown, the pairing and amount checks
        // are skipped silently.
        if (referent.Kind is not { } referentKind
            || referent.Transaction is not { } referentTransaction
            || referent.Total is not { } referentTotal)
            return;

        // Who may sit before whom.
        var allowed = transaction == TransactionKind.Refund
            ? kind == InvoiceKind.Copy
                ? new[] { (InvoiceKind.Normal, TransactionKind.Refund) }
                : new[] { (kind, TransactionKind.Sale) }
            : kind switch
            {
                InvoiceKind.Normal =>
                [
                    (InvoiceKind.Advance, TransactionKind.Sale),
                    (InvoiceKind.Advance, TransactionKind.Refund),
                ],
                InvoiceKind.Copy => [(InvoiceKind.Normal, transaction)],
                _ => [(InvoiceKind.Advance, TransactionKind.Sale)],
            };
        // A refund that is not a copy needs a sale of its own kind, and a refund copy needs a
        // normal refund. A normal sale needs an advance sale or an advance refund. A copy sale
        // needs a normal document with the same transaction, and other kinds need an advance sale.
        if (!allowed.Contains((referentKind, referentTransaction)))
        {
            errors.Add("referentDocumentNumber",
                $"Referentni račun nije odgovarajuće vrste ({referentKind} {referentTransaction}).");
            return;
        }

        if (transaction == TransactionKind.Refund && kind != InvoiceKind.Copy)
        {
            // The part of the original not yet refunded. For example, an original of 500 with 300
            // already refunded allows a refund of at most 200.
            var remaining = referentTotal - referent.AlreadyRefunded;
            if (total > remaining)
                errors.Add("items",
                    $"Refundacija ({Money(total)}) je veća od preostalog iznosa originala ({Money(remaining)}).");
        }

        // A copy must match the original's total exactly, compared as unrounded decimals.
        if (kind == InvoiceKind.Copy && total != referentTotal)
            errors.Add("items", "Kopija mora imati isti iznos kao original (" + Money(referentTotal) + ").");
    }

    /// <summary>
    /// Requires a buyer ID for normal and advance refunds and checks its format. It then checks the
    /// optional cost-center field against the buyer ID, the invoice kind, the transaction and, for
    /// one code, the payment kinds.
    /// </summary>
    private static void CheckBuyer(InvoiceDraft draft, InvoiceErrors errors)
    {
        // A normal or advance refund must name the buyer who receives the money.
        var required = draft.Transaction == TransactionKind.Refund
            && draft.Kind is InvoiceKind.Normal or InvoiceKind.Advance;

        if (required && draft.BuyerId is null)
            errors.Add(
                "buyerId",
                "Refundacija mora imati ID kupca koji prima novac ([AT] 9.6); kod poništavanja greške to je 10:PIB prodavca.");

        if (draft.BuyerId is not null)
        {
            var reason = BuyerIdentification.BuyerIdError(draft.BuyerId);
            if (reason is not null)
                errors.Add("buyerId", reason);
        }

        if (draft.BuyerCostCenterId is not { } buyerCostCenter)
            return;

        // If the cost center is malformed, only that format error is reported, and the checks on
        // kind, transaction and payments are skipped.
        if (BuyerIdentification.CostCenterError(buyerCostCenter) is { } costCenterReason)
        {
            errors.Add("buyerCostCenterId", costCenterReason);
            return;
        }

        if (draft.BuyerId is null)
            errors.Add("buyerCostCenterId", "Opciono polje kupca ide samo uz ID kupca.");

        var code = BuyerIdentification.Code(buyerCostCenter);
        // A cost center whose code is CorporateRefundPeriod belongs only on a normal refund. Any
        // other code belongs only on a normal sale.
        var corporateTransaction = code == BuyerIdentification.CorporateRefundPeriod
            ? TransactionKind.Refund
            : TransactionKind.Sale;
        if (draft.Kind != InvoiceKind.Normal || draft.Transaction != corporateTransaction)
            errors.Add(
                "buyerCostCenterId",
                code == BuyerIdentification.CorporateRefundPeriod
                    ? "Šifra 60 (period korporacijskih kartica) ide samo na Promet Refundaciju."
                    : "Opciono polje kupca ide samo na Promet Prodaju.");

        // With the CorporateCard code, every payment must be a voucher, and any other payment kind
        // fails.
        if (code == BuyerIdentification.CorporateCard && draft.Payments.Any(p => p.Kind != PaymentKind.Voucher))
            errors.Add("payments",
                "Uz korporacijsku karticu (šifra 50) način plaćanja je uvek Vaučer.");
    }

    // 'Датум уплате' on an advance sale taken by money transfer, dated before today.
    private static void CheckAdvancePaidAt(
        InvoiceDraft draft, DateTimeOffset now, InvoiceErrors errors)
    {
        // The field is optional, so a draft without it passes this check.
        if (draft.AdvancePaidAt is not { } advancePaidAt)
            return;

        if (draft.Kind != InvoiceKind.Advance || draft.Transaction != TransactionKind.Sale)
        {
            errors.Add("advancePaidAt", "Datum uplate (vreme MELVIRA-a) unosi se samo na Avans Prodaju.");
            return;
        }

        // All payments must be wire transfers, and a draft with no payments also fails here.
        if (draft.Payments.Count == 0 || draft.Payments.Any(p => p.Kind != PaymentKind.WireTransfer))
            errors.Add(
                "advancePaidAt",
                "Vreme ranije uplate unosi se samo za avans plaćen prenosom na račun.");

        // Compared as Belgrade dates, not instants.
        var days = DateOnly.FromDateTime(Serbia(advancePaidAt).DateTime);
        var today = DateOnly.FromDateTime(Serbia(now).DateTime);
        // A payment made today is rejected as well. For example, an instant at 23:30 UTC falls on
        // the next calendar day in Belgrade, so it is compared as that day.
        if (days >= today)
            errors.Add(
                "advancePaidAt",
                "Datum uplate se unosi samo kada je uplata starija od današnjeg dana; za današnju uplatu se izostavlja.");
    }

    // Every line of an advance sale is the advance item: its fixed name, one tax label, quantity 1.
    private static void CheckAdvanceItems(InvoiceDraft draft, InvoiceErrors errors)
    {
        // Each line that fails gets its error on the name key, even when the label count or the
        // quantity is what is wrong. The name must be "1", then a digit from 0 to 3, then ": " and
        // the fixed word.
        if (draft.Kind != InvoiceKind.Advance || draft.Transaction != TransactionKind.Sale)
            return;

        for (var k = 0; k < draft.Lines.Count; k++)
        {
            var line = draft.Lines[k];
            if (AdvanceItemName().IsMatch(line.Name)
                && line.Labels.Count == 1
                && line.Quantity == 1)
                continue;

            errors.Add(
                $"items.{k}.name",
                "Avansna uplata se upisuje stavkom „10: Аванс“ … „13: Аванс“ sa jednom poreskom oznakom: količina 1, cena je uplaćeni iznos.");
        }
    }

    // Lengths of the request's text fields, counted in characters.
    private static void CheckRequest(
        InvoiceDraft draft, ReferentDocument? referent, string? melviraNumber, InvoiceErrors errors)
    {
        // Every name in MaxLength must be a key here, or the lookup below throws. Null values are
        // skipped, empty strings fail, and lengths are counted in runes.
        var lengths = new Dictionary<string, string?>
        {
            ["cashier"] = draft.Cashier,
            ["buyerId"] = draft.BuyerId,
            ["buyerCostCenterId"] = draft.BuyerCostCenterId,
            ["invoiceNumber"] = melviraNumber,
            ["referentDocumentNumber"] = referent?.Number,
        };

        foreach (var (field, max) in MaxLength)
        {
            if (lengths[field] is { } value && (value.Length == 0 || value.EnumerateRunes().Count() > max))
                errors.Add(field, $"Polje je prazno ili duže od {max} znakova.");
        }

    }

    /// <summary>
    /// Properties are written in a fixed order, and each one except the first is preceded by a
    /// comma. Text fields that are null are left out rather than written as JSON null, and the
    /// issue time appears only when an advance payment date was given.
    /// </summary>
    private static string Wire(
        InvoiceDraft draft,
        List<Item> items,
        ReferentDocument? referent,
        string? melviraNumber)
    {
        var json = new StringBuilder("{");
        var first = true;

        // An advance paid earlier is issued with the payment's time, in Belgrade time.
        if (draft.AdvancePaidAt is { } advancePaidAt)
            Field("dateAndTimeOfIssue",
                Serbia(advancePaidAt).ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture));

        Field("cashier", draft.Cashier);
        Field("buyerId", draft.BuyerId);
        Field("buyerCostCenterId", draft.BuyerCostCenterId);

        // Enums are written as their underlying integers, so renumbering the enum members changes
        // the request.
        Property("invoiceType"); json.Append((int)draft.Kind);
        Property("transactionType"); json.Append((int)draft.Transaction);

        Property("payment");
        // Payment amounts are written as given, not rounded, in plain decimal notation.
        json.Append('[').AppendJoin(',',
            draft.Payments.Select(p => $"{{\"amount\":{Number(p.Amount)},\"paymentType\":{(int)p.Kind}}}")).Append(']');

        Field("invoiceNumber", melviraNumber);
        Field("referentDocumentNumber", referent?.Number);
        Field("referentDocumentDT", referent?.SdcDateTime);

        Property("items");
        json.Append('[');
        for (var k = 0; k < items.Count; k++)
        {
            var item = items[k];
            json.Append(k == 0 ? "{" : ",{");

            // The gtin property is written only when the line has one.
            if (item.Gtin is not null)
            {
                json.Append("\"gtin\":");
                AppendString(json, item.Gtin);
                json.Append(',');
            }

            json.Append("\"name\":"); AppendString(json, item.Name);
            json.Append(",\"quantity\":").Append(Number(item.Quantity));
            json.Append(",\"unitPrice\":").Append(Number(item.UnitPrice));

            json.Append(",\"labels\":[");
            for (var l = 0; l < item.Labels.Count; l++)
            {
                if (l > 0)
                    json.Append(',');
                AppendString(json, item.Labels[l]);
            }

            json.Append("],\"totalAmount\":").Append(Number(item.TotalAmount)).Append('}');
        }

        return json.Append("]}").ToString();

        // A null value writes nothing at all, not even the property name.
        void Field(string name, string? value)
        {
            if (value is null)
                return;

            Property(name);
            AppendString(json, value);
        }

        // The first flag is shared by every property, so each call after the first begins with a
        // comma.
        void Property(string name)
        {
            json.Append(first ? "" : ",").Append('"').Append(name).Append("\":");
            first = false;
        }
    }

    // JSON string literal. Control characters below U+0020 are escaped; U+007F and the C1
    // block are written as they are.
    private static void AppendString(StringBuilder json, string value)
    {
        // The input is walked as UTF-16 chars, so the two halves of a surrogate pair are copied
        // through unchanged.
        json.Append('"');
        foreach (var c in value)
        {
            switch (c)
            {
                case '"': json.Append("\\\""); break;
                case '\\': json.Append("\\\\"); break;
                case '\b': json.Append("\\b"); break;
                case '\f': json.Append("\\f"); break;
                case '\n': json.Append("\\n"); break;
                case '\r': json.Append("\\r"); break;
                case '\t': json.Append("\\t"); break;
                // U+2028 and U+2029 break lines in JavaScript-era parsers, so they are escaped too.
                case '\u2028': json.Append("\\u2028"); break;
                case '\u2029': json.Append("\\u2029"); break;
                default:
                    if (c < ' ')
                        json.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else
                        json.Append(c);
                    break;
            }
        }
        json.Append('"');
    }

    // Plain decimal notation: no exponent, no trailing zeros, no negative zero.
    public static string Number(decimal value)
    {
        // 28 optional digits cover decimal's largest scale. For example, 12.500 becomes "12.5" and
        // 5.0 becomes "5".
        var text = value.ToString("0.############################", CultureInfo.InvariantCulture);
        // For example, -0.00 formats as "-0", which is written here as "0".
        return text == "-0" ? "0" : text;
    }

    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    public static decimal Round(decimal value, int scale)
        => decimal.Round(value, scale, MidpointRounding.AwayFromZero);

    private static int Scale(decimal value)
    {
        // The places are counted in Number's text, so trailing zeros do not count: 1.2500 has
        // scale 2 and 7 has scale 0.
        var text = Number(value);
        var dot = text.IndexOf('.', StringComparison.Ordinal);
        return dot < 0 ? 0 : text.Length - dot - 1;
    }

    /// <summary>
    /// Used only in error messages, with a dot separator and two places: 1234.5 becomes "1234.50".
    /// </summary>
    private static string Money(decimal value)
        => Round(value, 2).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// The conversion uses the zone's daylight-saving rules, so the offset changes with the time of
    /// year.
    /// </summary>
    private static DateTimeOffset Serbia(DateTimeOffset value)
        => TimeZoneInfo.ConvertTime(value, SerbiaZone);

    /// <summary>
    /// The number pattern matches the whole string, so any leading or trailing text fails.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9]{8}-[A-Za-z0-9]{8}-[1-9]\\d*$")]
    private static partial Regex ReferentNumber();

    // The advance item's names, 10 to 13.
    [GeneratedRegex("^1[0-3]: Аванс$")]
    private static partial Regex AdvanceItemName();

    // GTIN: 8 to 14 digits.
    [GeneratedRegex("^\\d{8,14}$")]
    private static partial Regex Gtin();

    // One line of the request.
    private sealed record Item(
        string Name, decimal Quantity, decimal UnitPrice, IReadOnlyList<string> Labels,
        decimal TotalAmount, string? Gtin);
}
