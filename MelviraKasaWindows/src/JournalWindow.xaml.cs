/*
 * Lists issued receipts from the journal with their sync state, shows the chosen receipt's journal
 * text, and lets the user refund, copy or reprint it. Refund and copy both rebuild the original
 * lines from the stored request JSON, build a draft, and hand it to Issue, which runs it through
 * the KasaWindow and then either closes and shows the result or reloads the list with an error.
 * The fields selected and refundLines are reset on each selection change and read by the click
 * handlers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using Melvira.Kasa.Fiscal.Invoices;
using Melvira.Kasa.Fiscal.Pfr.V3;
using Melvira.Kasa.Sync;

namespace Melvira.Kasa.Windows;

public partial class JournalWindow : Window
{
    private static readonly CultureInfo Serbian = CultureInfo.GetCultureInfo("sr-Latn-RS");
    private readonly KasaWindow kasa;
    private readonly IReceiptJournal journal;
    private readonly CatalogCashier cashier;
    private IssuedReceipt? selected;
    private List<RefundLine> refundLines = new();

    internal JournalWindow(KasaWindow kasa, IReceiptJournal journal, CatalogCashier cashier)
    {
        InitializeComponent();
        this.kasa = kasa;
        this.journal = journal;
        this.cashier = cashier;
        Load();
    }

    private void Load()
    {
        Receipts.ItemsSource = journal.Issued()
            .Select(r => new Row(r, journal.IsSynced(r.Attempt.RequestId)))
            .ToList();
    }

    private void ReceiptChanged(object sender, SelectionChangedEventArgs e)
    {
        Message.Text = "";
        selected = (Receipts.SelectedItem as Row)?.Receipt;
        Journal.Text = selected?.Receipt.Journal ?? "";
        // Each refund line starts at the full original quantity, so refunding everything needs no
        // typing.
        refundLines = selected == null ? new() : Lines(selected).Select(l => new RefundLine(l)).ToList();
        RefundLines.ItemsSource = refundLines;
        // Only sales of normal, proforma or advance receipts can be refunded; copies, training
        // receipts and refunds cannot.
        var isSale = selected?.Attempt.Transaction == TransactionKind.Sale
            && selected?.Attempt.Kind is InvoiceKind.Normal or InvoiceKind.Proforma or InvoiceKind.Advance;
        var manager = cashier.Role is "owner" or "manager";
        // Only owners and managers may issue a refund.
        RefundButton.IsEnabled = isSale && manager;
        // Copies are offered only for normal receipts.
        CopyButton.IsEnabled = selected?.Attempt.Kind == InvoiceKind.Normal;
        ReprintButton.IsEnabled = selected != null;
        if (isSale && !manager) Message.Text = "Refundaciju izdaju vlasnik i menadžer.";
    }

    private async void RefundClick(object sender, RoutedEventArgs e)
    {
        var original = selected;
        if (original == null) return;
        // Lines left at zero are dropped; the rest keep their data but carry the refund quantity.
        var chosen = refundLines.Where(l => l.Refund > 0).Select(l => l.Line with { Quantity = l.Refund }).ToList();
        if (chosen.Count == 0)
        {
            Message.Text = "Unesite količinu za povraćaj bar na jednoj stavci.";
            return;
        }
        // Each line is priced as the two-decimal unit price times quantity, rounded to two
        // decimals, then summed; 120.50 × 1.5 gives 180.75. The whole total goes into one payment.
        var total = chosen.Sum(l => InvoiceRules.Round(InvoiceRules.Round(l.UnitPrice, 2) * l.Quantity, 2));
        var type = Enum.Parse<PaymentKind>((string)((ComboBoxItem)RefundPayment.SelectedItem).Tag);
        // A blank buyer id becomes null rather than an empty string.
        var buyer = BuyerId.Text.Trim().Length == 0 ? null : BuyerId.Text.Trim();
        // The refund keeps the original's invoice kind and points back to it through ReferentFor.
        var draft = new InvoiceDraft(original.Attempt.Kind, TransactionKind.Refund,
            chosen, new[] { new DraftPayment(type, total) }, cashier.Name, buyer);
        // Only a cash refund passes true as the open flag.
        await Issue(checkout => checkout.IssueAsync(draft, checkout.ReferentFor(original),
            cashier.Id, CancellationToken.None), type == PaymentKind.Cash);
    }

    private async void CopyClick(object sender, RoutedEventArgs e)
    {
        var original = selected;
        if (original == null) return;
        // A copy reuses the original's payments and buyer exactly as stored in its request JSON,
        // with paymentType read as a number.
        using var json = System.Text.Json.JsonDocument.Parse(original.Attempt.RequestJson);
        var payments = json.RootElement.GetProperty("payment").EnumerateArray()
            .Select(p => new DraftPayment((PaymentKind)p.GetProperty("paymentType").GetInt32(),
                p.GetProperty("amount").GetDecimal()))
            .ToList();
        var buyer = json.RootElement.TryGetProperty("buyerId", out var buyerId) ? buyerId.GetString() : null;
        // The transaction kind is kept, so a copy of a refund is issued as a refund copy.
        var draft = new InvoiceDraft(InvoiceKind.Copy, original.Attempt.Transaction,
            Lines(original), payments, cashier.Name, buyer);
        await Issue(checkout => checkout.IssueAsync(draft, checkout.ReferentFor(original),
            cashier.Id, CancellationToken.None), open: false);
    }

    private void ReprintClick(object sender, RoutedEventArgs e)
    {
        if (selected != null) kasa.Reprint(selected);
    }

    private async Task Issue(Func<IKasaCheckout, Task<IssuedReceipt>> action, bool open)
    {
        // The whole window is disabled so no second action can start while one is being issued.
        IsEnabled = false;
        IssuedReceipt? issued = null;
        // issued is set only when the action completes inside Run; otherwise Run's returned text
        // is shown as the error.
        var error = await kasa.Run(async checkout => issued = await action(checkout));
        IsEnabled = true;
        if (issued != null)
        {
            Close();
            kasa.ShowResult(issued, null, open);
        }
        else
        {
            // Reloading refreshes the list and sync state after the failed attempt; a generic
            // message covers a null error.
            Load();
            Message.Text = error ?? "Račun nije izdat.";
        }
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Rebuilds the lines of a receipt from its request, with the product ids kept beside it.
    /// </summary>
    private static List<DraftLine> Lines(IssuedReceipt receipt)
    {
        using var json = System.Text.Json.JsonDocument.Parse(receipt.Attempt.RequestJson);
        // Product ids are matched to items by position; items beyond the stored ids get null.
        var products = receipt.Attempt.ProductIds ?? Array.Empty<string>();
        return json.RootElement.GetProperty("items").EnumerateArray().Select((item, i) => new DraftLine(
            item.GetProperty("name").GetString()!,
            item.GetProperty("quantity").GetDecimal(),
            item.GetProperty("unitPrice").GetDecimal(),
            item.GetProperty("labels").EnumerateArray().Select(l => l.GetString()!).ToList(),
            item.TryGetProperty("gtin", out var gtin) ? gtin.GetString() : null,
            null,
            i < products.Count ? products[i] : null)).ToList();
    }

    private sealed class Row(IssuedReceipt receipt, bool synced)
    {
        public IssuedReceipt Receipt { get; } = receipt;
        public string Title => $"{Receipt.Receipt.InvoiceNumber} · {Label(Receipt.Attempt.Kind, Receipt.Attempt.Transaction)}";
        /// <summary>
        /// The start time is shown in local time and the total with Serbian digit grouping.
        /// </summary>
        public string Detail => $"{Receipt.Attempt.StartedAt.ToLocalTime():dd.MM.yyyy. HH:mm} · "
            + $"{Receipt.Attempt.Total.ToString("N2", Serbian)} RSD · {(synced ? "u portalu" : "čeka prenos")}";

        private static string Label(InvoiceKind kind, TransactionKind tx)
        {
            // Any kind not listed here is labelled as an advance.
            var kindName = kind switch
            {
                InvoiceKind.Normal => "Promet",
                InvoiceKind.Proforma => "Predračun",
                InvoiceKind.Copy => "Kopija",
                InvoiceKind.Training => "Obuka",
                _ => "Avans",
            };
            return kindName + (tx == TransactionKind.Sale ? " Prodaja" : " Refundacija");
        }
    }

    /// <summary>One line of a receipt being refunded, with the quantity the customer is taking back.</summary>
    private sealed class RefundLine
    {
        public RefundLine(DraftLine line)
        {
            Line = line;
            Refund = line.Quantity;
        }

        public DraftLine Line { get; }
        public string Name => Line.Name;
        public string OriginalText => Line.Quantity.ToString("0.###", Serbian);
        public decimal Refund { get; private set; }

        public string RefundText
        {
            get => Refund.ToString("0.###", Serbian);
            set
            {
                // Dots are turned into commas because the Serbian culture uses a comma as decimal
                // separator, so 0.5 and 0,5 both mean half. Values below zero, above the original
                // quantity or with more than three decimals are ignored, keeping the previous
                // quantity.
                if (decimal.TryParse(value.Replace('.', ','), NumberStyles.Number, Serbian, out var quantity)
                    && quantity >= 0 && quantity <= Line.Quantity && decimal.Round(quantity, 3) == quantity) Refund = quantity;
            }
        }
    }
}
