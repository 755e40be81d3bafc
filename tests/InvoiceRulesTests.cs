/*
 * Exercises InvoiceRules.Prepare, TaxCalculator, Pib and BuyerIdentification against one fixed tax
 * rate group and a fixed clock. Each fault test goes through Errors, which expects Prepare to
 * throw InvalidInvoiceException and returns its errors keyed by field path, such as items.1.name.
 * Tests can therefore check which fields failed and in what order. A passing case just calls
 * Prepare and, where it matters, inspects the request JSON, totals and taxes it returns. Refunds,
 * copies and advances get a ReferentDocument for the earlier invoice they point to.
 */
using Melvira.Kasa.Fiscal.Invoices;
using Melvira.Kasa.Fiscal.Pfr.V3;
using Melvira.Kasa.Fiscal.Tax;

namespace Melvira.Kasa.Tests;

public class InvoiceRulesTests
{
    /// <summary>
    /// Group 6 holds three categories: ECAL with Ђ at 20 and Е at 10, STT with Н at 6, and PBL with
    /// П at 5 of class AmountSpecificExcises. The tax test below traces how each one is applied.
    /// </summary>
    internal static readonly LpfrTaxRateGroup Group = new(6,
    [
        new("ECAL", [new("Ђ", 20m), new("Е", 10m)]),
        new("STT", [new("Н", 6m)], 1),
        new("PBL", [new("П", 5m)], LpfrTaxClass.AmountSpecificExcises),
    ]);

    /// <summary>
    /// Fixed at 12:00 UTC so that the advance test can predict the issue time Prepare writes.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    private static DraftLine Line(string name, decimal quantity, decimal price, params string[] labels) =>
        new(name, quantity, price, labels);

    /// <summary>
    /// Pays exactly the total in cash, counted as the request shows it. The unit price is rounded
    /// to two places, multiplied by the quantity, then rounded again. For 1.5 × 1.2345 that is 1.23
    /// × 1.5 = 1.845, which becomes 1.85.
    /// </summary>
    private static InvoiceDraft Sale(params DraftLine[] lines) => new(InvoiceKind.Normal, TransactionKind.Sale, lines,
        [new DraftPayment(PaymentKind.Cash, lines.Sum(l => InvoiceRules.Round(InvoiceRules.Round(l.UnitPrice, 2) * l.Quantity, 2)))], "Ana");

    /// <summary>
    /// Fails the test unless Prepare throws, so use it only for drafts that must be refused.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<string>> Errors(InvoiceDraft draft, ReferentDocument? referent = null) =>
        Assert.Throws<InvalidInvoiceException>(() => InvoiceRules.Prepare(draft, Group, referent, Now)).Errors;

    [Fact]
    public void ValidSaleBuildsRequestAndTaxes()
    {
        var prepared = InvoiceRules.Prepare(
            Sale(Line("Kafa \"domaća\"", 2, 120m, "Ђ"), Line("Hleb", 1.5m, 1.2345m, "Е") with { Gtin = "12345678" }),
            Group, null, Now);

        // The expected text shows the request layout. Fields come in a fixed order, and gtin
        // appears only on the line that has one. Inner quotes are escaped, while ć and the
        // Cyrillic labels are written as they are. Decimals carry no trailing zeros, as in 120 and
        // 1.5.
        Assert.Equal(
            "{\"cashier\":\"Ana\",\"invoiceType\":0,\"transactionType\":0,\"payment\":[{\"amount\":241.85,\"paymentType\":1}],"
            + "\"items\":[{\"name\":\"Kafa \\\"domaća\\\"\",\"quantity\":2,\"unitPrice\":120,\"labels\":[\"Ђ\"],\"totalAmount\":240},"
            + "{\"gtin\":\"12345678\",\"name\":\"Hleb\",\"quantity\":1.5,\"unitPrice\":1.23,\"labels\":[\"Е\"],\"totalAmount\":1.85}]}",
            prepared.RequestJson);
        Assert.Equal(241.85m, prepared.Total);
        Assert.Equal([240m, 1.85m], prepared.LineTotals);
        // Tax is taken out of tax-inclusive line totals and kept to four places. For Ђ it is 240 ×
        // 20/120 = 40. For Е it is 1.85 × 10/110 = 0.16818…, kept as 0.1682. ECAL sums both.
        Assert.Equal(40m, prepared.Taxes.ByLabel["Ђ"]);
        Assert.Equal(0.1682m, prepared.Taxes.ByLabel["Е"]);
        Assert.Equal(40.1682m, prepared.Taxes.ByCategory["ECAL"]);
    }

    [Fact]
    public void EveryFaultIsReportedTogether()
    {
        var draft = new InvoiceDraft(InvoiceKind.Normal, TransactionKind.Sale,
            [Line("Voda", 1, 50m, "X"), Line(" ", 0.0001m, 10m, "Ђ"), Line("Sok", 1, 10m, "Ђ", "Ђ")],
            [new DraftPayment(PaymentKind.Cash, 10.555m)], "Ana");

        var errors = Errors(draft);

        Assert.Equal(["items.1.name", "items.1.quantity", "items.2.labels", "payments.0.amount", "payments", "items.0.labels"],
            errors.Keys);
        Assert.Contains("X", errors["items.0.labels"][0]);
        // The exception message joins all the messages, so one call finds both the name error and
        // the payment sum, shown rounded as 10.56.
        var message = Assert.Throws<InvalidInvoiceException>(() => InvoiceRules.Prepare(draft, Group, null, Now)).Message;
        Assert.Contains("Naziv je obavezan", message);
        Assert.Contains("Zbir plaćanja (10.56) mora biti jednak iznosu računa (50.00)", message);
    }

    [Fact]
    public void LengthErrorsComeOnlyAfterContentPasses()
    {
        // A 51-character cashier is the only fault in an otherwise valid draft, so cashier is the
        // only key.
        var draft = Sale(Line("Sok", 1, 10m, "Ђ")) with { Cashier = new string('a', 51) };
        Assert.Equal(["cashier"], Errors(draft).Keys);
    }

    [Fact]
    public void RefundAndCopyFollowTheReferentChain()
    {
        // The original sale of 1000 has 300 already refunded, which leaves 700 that can still be
        // refunded.
        var original = new ReferentDocument("AB12CD34-AB12CD34-7", "2026-12-01T10:00:00.000+01:00",
            InvoiceKind.Normal, TransactionKind.Sale, 1000m, AlreadyRefunded: 300m);
        // A refund needs a buyer ID. 10:100000008 carries the PIB that the check-digit test
        // accepts.
        var refund = Sale(Line("Frižider", 1, 700m, "Ђ")) with { Transaction = TransactionKind.Refund, BuyerId = "10:100000008" };

        var prepared = InvoiceRules.Prepare(refund, Group, original, Now);
        Assert.Contains("\"transactionType\":1", prepared.RequestJson);
        Assert.Contains("\"referentDocumentNumber\":\"AB12CD34-AB12CD34-7\",\"referentDocumentDT\":\"2026-12-01T10:00:00.000+01:00\"",
            prepared.RequestJson);

        // 800 is over the 700 left, and the message shows both amounts to two places.
        var over = Errors(refund with { Lines = [Line("Frižider", 1, 800m, "Ђ")], Payments = [new(PaymentKind.Cash, 800m)] }, original);
        Assert.Equal("Refundacija (800.00) je veća od preostalog iznosa originala (700.00).", Assert.Single(over["items"]));

        // Without a referent document, the only error is on referentDocumentNumber.
        Assert.Equal(["referentDocumentNumber"], Errors(refund).Keys);
        // A refund may not point at a refund, and the message names the kinds it found.
        Assert.Contains("Normal Refund", Errors(refund, original with { Transaction = TransactionKind.Refund })["referentDocumentNumber"][0]);
        // A number not in the three-part form is refused, and the message shows the expected
        // pattern.
        Assert.Contains("XXXXXXXX", Errors(refund, original with { Number = "AB12-1" })["referentDocumentNumber"][0]);

        // A copy must carry the original's full amount: 700 is refused and 1000 passes.
        var copy = Sale(Line("Frižider", 1, 700m, "Ђ")) with { Kind = InvoiceKind.Copy };
        Assert.Contains("isti iznos", Errors(copy, original)["items"][0]);
        InvoiceRules.Prepare(copy with { Lines = [Line("Frižider", 1, 1000m, "Ђ")], Payments = [new(PaymentKind.Cash, 1000m)] },
            Group, original, Now);
        // A training invoice may not have a referent at all.
        Assert.Contains("nema referentni", Errors(Sale(Line("Sok", 1, 10m, "Ђ")) with { Kind = InvoiceKind.Training }, original)
            ["referentDocumentNumber"][0]);
    }

    [Fact]
    public void BuyerAndCostCenterRules()
    {
        // Refund against an original of 10. With no buyer ID, the error lands on buyerId.
        var refund = Sale(Line("Sok", 1, 10m, "Ђ")) with { Transaction = TransactionKind.Refund };
        var original = new ReferentDocument("AB12CD34-AB12CD34-7", "2026-12-01T10:00:00.000+01:00",
            InvoiceKind.Normal, TransactionKind.Sale, 10m);
        Assert.Contains("ID kupca", Errors(refund, original)["buyerId"][0]);
        // 100000009 differs from the valid PIB only in its check digit.
        Assert.Equal("PIB kupca nije ispravan.", Errors(refund with { BuyerId = "10:100000009" }, original)["buyerId"][0]);

        var sale = Sale(Line("Sok", 1, 10m, "Ђ"));
        // The buyer's optional field is refused when there is no buyer ID.
        Assert.Equal("Opciono polje kupca ide samo uz ID kupca.",
            Errors(sale with { BuyerCostCenterId = "20:12345" })["buyerCostCenterId"][0]);
        // With a JMBG buyer and code 50, only payments fails, so both buyer fields pass.
        var card = Errors(sale with { BuyerId = "11:0101990710006", BuyerCostCenterId = "50:ABC-1" });
        Assert.Equal(["payments"], card.Keys);
        // Code 60 with a period is refused on a sale, yet the last line accepts the same value on
        // a refund.
        Assert.Contains("Šifra 60", Errors(sale with { BuyerId = "11:0101990710006", BuyerCostCenterId = "60:01032022_31032022" })
            ["buyerCostCenterId"][0]);
        // The period must run forward: an end before its start is refused even on a refund.
        Assert.Contains("period", Errors(refund with { BuyerId = "10:100000008", BuyerCostCenterId = "60:31032022_01032022" },
            original)["buyerCostCenterId"][0]);
        InvoiceRules.Prepare(refund with { BuyerId = "10:100000008", BuyerCostCenterId = "60:01032022_31032022" }, Group, original, Now);
    }

    [Fact]
    public void AdvanceRules()
    {
        // A one-line advance of 500, paid by wire two days before Now.
        var advance = new InvoiceDraft(InvoiceKind.Advance, TransactionKind.Sale, [Line("10: Аванс", 1, 500m, "Ђ")],
            [new DraftPayment(PaymentKind.WireTransfer, 500m)], AdvancePaidAt: Now.AddDays(-2));
        // The payment time becomes the issue time. 12:00 UTC on the 12th is written as 13:00 at
        // +01:00, with milliseconds.
        Assert.Contains("\"dateAndTimeOfIssue\":\"2026-12-12T13:00:00.000+01:00\"",
            InvoiceRules.Prepare(advance, Group, null, Now).RequestJson);

        // Paying in cash at Now gives two separate advancePaidAt errors.
        Assert.Equal(2, Errors(advance with { AdvancePaidAt = Now, Payments = [new(PaymentKind.Cash, 500m)] })["advancePaidAt"].Count);
        // A line named Avans with quantity 2 fails only on its name.
        Assert.Equal(["items.0.name"], Errors(advance with { Lines = [Line("Avans", 2, 250m, "Ђ")] }).Keys);
        // An ordinary sale may not carry AdvancePaidAt, and the message names the kinds.
        Assert.Contains("Avans Prodaju", Errors(Sale(Line("Sok", 1, 10m, "Ђ")) with { AdvancePaidAt = Now.AddDays(-1) })
            ["advancePaidAt"][0]);

        // An internal advance refund of 400 serves as the final invoice's referent.
        var settled = new ReferentDocument("AB12CD34-AB12CD34-8", "2026-12-01T10:00:00.000+01:00",
            InvoiceKind.Advance, TransactionKind.Refund, 400m, InternalAdvanceRefund: true);
        // The final 1000 must be paid as 1000 − 400 = 600; paying the full 1000 is refused.
        var final = Sale(Line("Sto", 1, 1000m, "Ђ")) with { Payments = [new(PaymentKind.Cash, 600m)] };
        InvoiceRules.Prepare(final, Group, settled, Now);
        Assert.Contains("umanjenom", Errors(final with { Payments = [new(PaymentKind.Cash, 1000m)] }, settled)["payments"][0]);
    }

    [Fact]
    public void TaxesOfVatExciseAndAnotherRate()
    {
        // The numbers fit a TaxableLine taking quantity, line total and labels. П is a fixed 5 per
        // unit, so 2 × 5 = 10 comes off before VAT, and Ђ is (250 − 10) × 20/120 = 40.
        var taxes = TaxCalculator.Calculate(Group, [new TaxableLine(2, 250m, ["Ђ", "П"]), new TaxableLine(1, 112m, ["Е", "Н"])]);

        Assert.Equal(40m, taxes.ByLabel["Ђ"]);
        Assert.Equal(10m, taxes.ByLabel["П"]);
        // On the second line Е comes off first: 112 × 10/110 = 10.1818. Н then comes from what
        // remains: (112 − 10.1818) × 6/106 = 5.7633.
        Assert.Equal(10.1818m, taxes.ByLabel["Е"]);
        Assert.Equal(5.7633m, taxes.ByLabel["Н"]);
        Assert.Equal(50.1818m, taxes.ByCategory["ECAL"]);
        // The total sums all four labels: 40 + 10 + 10.1818 + 5.7633 = 65.9451. ECAL holds only Ђ
        // and Е.
        Assert.Equal(65.9451m, taxes.Total);
        Assert.Equal(6, taxes.GroupId);
    }

    /// <summary>
    /// Only the last digit differs between the valid and invalid PIB, and a letter fails as well.
    /// </summary>
    [Theory]
    [InlineData("100000008", true)]
    [InlineData("100000009", false)]
    [InlineData("10000000a", false)]
    public void PibCheckDigit(string pib, bool valid) => Assert.Equal(valid, Pib.IsValid(pib));

    /// <summary>
    /// Values take the form code:value. Null means accepted; otherwise the error must contain the
    /// text. Code 12 adds a third part of five digits. A trailing newline, a space, or a dash in
    /// place of the colon is refused.
    /// </summary>
    [Theory]
    [InlineData("10:100000008", null)]
    [InlineData("12:100000008:12345", null)]
    [InlineData("12:100000008:1234", "Za šifru 12")]
    [InlineData("11:123", "JMBG ima 13 cifara.")]
    [InlineData("11:1234567890123\n", "JMBG ima 13 cifara.")]
    [InlineData("30:AB12\n", "nedozvoljene")]
    [InlineData("99:123", "Šifra ID-a kupca 99")]
    [InlineData("30:AB 12", "nedozvoljene")]
    [InlineData("10-100000008", "u obliku")]
    public void BuyerIdentificationRules(string value, string? error)
    {
        var actual = BuyerIdentification.BuyerIdError(value);
        if (error is null) Assert.Null(actual);
        else Assert.Contains(error, actual);
    }
}
