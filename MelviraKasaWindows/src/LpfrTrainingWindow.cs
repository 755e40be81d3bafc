/*
 * Runs a training checkout against a sandbox L-PFR device in a WPF window: it checks status,
 * unlocks the card with a PIN, builds a cart, issues sales, refunds and copies, recovers an
 * unconfirmed attempt, and prints to an ESC/POS queue. Every device action goes through Run, which
 * sets busy, disables Controls, builds a fresh LpfrClient from the typed address and turns known
 * failure types into status messages. The shared fields ready, busy, lines and issued, together
 * with journal.Pending, feed RefreshActions, which recomputes which buttons are enabled after each
 * step. The constructor loads saved settings and the journal before setting loaded, so change
 * handlers do nothing until then.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Melvira.Kasa.Fiscal.Invoices;
using Melvira.Kasa.Fiscal.Pfr.V3;

namespace Melvira.Kasa.Windows;

public partial class LpfrTrainingWindow : Window
{
    /// <summary>
    /// Used only to format cart text and totals; TryDecimal parses input with the invariant culture
    /// instead.
    /// </summary>
    private static readonly CultureInfo Serbian = CultureInfo.GetCultureInfo("sr-Latn-RS");
    /// <summary>
    /// Created once, shared by every checkout this window builds, and disposed only after the
    /// window has actually closed.
    /// </summary>
    private readonly ProtectedTrainingJournal journal;
    private readonly List<TrainingLine> lines = [];
    /// <summary>
    /// True while Run or PrintReceipt is working; it blocks re-entry and window closing.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set only by DisplayStatus when the card is usable and tax labels exist; an address change, a
    /// rejected PIN or a device or response failure clears it.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Until the constructor finishes, AddressChanged and ReferenceChanged return early, so filling
    /// in the saved address does not reset readiness or overwrite the status.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Snapshot of the journal's issued invoices; it is the Reference list's source and the data
    /// RefreshActions checks for existing refunds.
    /// </summary>
    private IReadOnlyList<SavedLpfrInvoice> issued = Array.Empty<SavedLpfrInvoice>();

    public LpfrTrainingWindow()
    {
        InitializeComponent();
        journal = new ProtectedTrainingJournal();
        try
        {
            // A missing or unreadable settings file is not fatal; the address box stays empty and
            // the message asks for manual entry.
            var saved = LpfrSandboxSettings.Load();
            if (saved is not null)
            {
                Address.Password = saved.Address;
            }
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or JsonException or CryptographicException)
        {
            StatusMessage.Text = "Sačuvana veza nije dostupna. Unesite sandbox adresu ručno.";
        }
        try
        {
            // If either journal read throws, its message replaces any settings message shown
            // above.
            LoadIssued();
            var pending = journal.FindLatest();
            if (pending is not null)
            {
                // Shows the most recent journaled receipt on opening; whether its QR decoded is
                // not reported here.
                RenderReceipt(pending);
            }
        }
        catch (Exception error) when (
            error is IOException or InvalidDataException or UnauthorizedAccessException
                or CryptographicException or JsonException)
        {
            StatusMessage.Text = "Poslednji sačuvani račun nije čitljiv.";
        }
        loaded = true;
        RefreshActions();
        // Recover is enabled exactly when journal.Pending is non-null, so the user is told to
        // retry the same request instead of issuing a new one.
        if (Recover.IsEnabled)
        {
            StatusMessage.Text = "Prethodni ishod nije potvrđen. Proverite isti zahtev.";
        }
        // Cancels closing while an operation runs, so the journal is not disposed under an active
        // checkout.
        Closing += (_, args) => args.Cancel = busy;
        Closed += (_, _) => journal.Dispose();
    }

    private void AddressChanged(object sender, RoutedEventArgs e)
    {
        if (!loaded)
        {
            return;
        }
        // Any address edit invalidates readiness and the tax labels, forcing a new status check
        // before lines can be added or a receipt issued.
        ready = false;
        TaxLabel.ItemsSource = null;
        RefreshActions();
        StatusMessage.Text = "Proverite vezu sa novom adresom.";
    }

    private async void CheckStatus(object sender, RoutedEventArgs e) =>
        await Run(async (device, _) =>
        {
            // Calls AttentionAsync first, then reads and shows the status.
            await device.AttentionAsync();
            await DisplayStatus(device);
        });

    private async void UnlockCard(object sender, RoutedEventArgs e) =>
        await Run(async (device, address) =>
        {
            var pin = Pin.Password;
            // Records whether the PIN was typed before the box is cleared; only a typed PIN is
            // saved after it is accepted.
            var typed = pin.Length != 0;
            Pin.Clear();
            if (pin.Length == 0)
            {
                // Falls back to the stored PIN only when the stored address parses to the same Uri
                // as the current one, so it is not sent to a different device.
                var saved = LpfrSandboxSettings.Load();
                if (saved is not null && LpfrSandboxSettings.ParseAddress(saved.Address) == address)
                {
                    pin = saved.Pin ?? "";
                }
            }
            // Requires exactly four ASCII digits; for example "123" or "12a4" throws, and Run
            // shows the message.
            if (pin.Length != 4 || !pin.All(char.IsAsciiDigit))
            {
                throw new InvalidOperationException("Unesite četvorocifreni PIN razvojne kartice.");
            }
            var result = await device.VerifyPinAsync(pin);
            if (!result.Accepted)
            {
                // A rejected PIN leaves the window unable to add or issue until a later successful
                // status check.
                ready = false;
                StatusMessage.Text =
                    result.CardLocked
                        ? "Kartica je zaključana."
                        : $"L-PFR je vratio PIN status {result.Code}.";
                return;
            }
            if (typed)
            {
                // Address and PIN are stored together only after the device accepted the PIN.
                new LpfrSandboxSettings(address.AbsoluteUri, pin).Save();
            }
            await DisplayStatus(device);
        });

    private async Task DisplayStatus(LpfrClient device)
    {
        var status = await device.GetStatusAsync();
        // The previous label is kept selected when the refreshed list still contains it.
        var selected = TaxLabel.SelectedItem as string;
        // Labels from all categories are flattened and deduplicated ordinally; a null
        // CurrentTaxRates gives an empty list.
        var labels = status.CurrentTaxRates?.TaxCategories.SelectMany(category => category.TaxRates)
            .Select(rate => rate.Label)
            .Distinct(StringComparer.Ordinal)
            .ToArray() ?? Array.Empty<string>();
        TaxLabel.ItemsSource = labels;
        // IndexOf returns -1 when nothing was selected or the label is gone; the first label is
        // then chosen if any exist.
        TaxLabel.SelectedIndex = Array.IndexOf(labels, selected);
        if (TaxLabel.SelectedIndex < 0 && labels.Length != 0)
        {
            TaxLabel.SelectedIndex = 0;
        }
        // Any of the three listed general codes counts as a card problem; code "1500" or
        // IsPinRequired means a PIN is still needed.
        var cardProblem = status.GeneralStatusCodes.Intersect(["1300", "2110", "2210"]).Any();
        var pinRequired = status.IsPinRequired || status.GeneralStatusCodes.Contains("1500");
        ready = !cardProblem && !pinRequired && status.Uid is not null && labels.Length != 0;
        // Message priority follows the checks: card problem first, then PIN, then a missing UID or
        // labels.
        StatusMessage.Text =
            ready
                ? $"L-PFR je spreman · kartica {status.Uid}"
                : cardProblem
                    ? "Proverite karticu u razvojnom L-PFR-u."
                    : pinRequired
                        ? "L-PFR zahteva PIN razvojne kartice."
                        : "L-PFR nije vratio aktivnu karticu i poreske oznake.";
    }

    private void AddLine(object sender, RoutedEventArgs e)
    {
        var name = ItemName.Text.Trim();
        // Name must be non-blank and a label selected; quantity allows three decimals and price
        // two, both positive and within their limits, so "1,5" passes as 1.5 and "1.2345" fails.
        if (name.Length == 0 ||
            TaxLabel.SelectedItem is not string label ||
            !TryDecimal(Quantity.Text, 3, 99_999_999_999.999m, out var quantity) ||
            !TryDecimal(Price.Text, 2, 999_999_999_999.99m, out var price))
        {
            StatusMessage.Text = "Unesite naziv, pozitivnu količinu i cenu, pa izaberite poresku oznaku.";
            return;
        }
        var line = new TrainingLine(name, quantity, price, label);
        // At most 100 lines, each with a positive Amount, and the cart total after adding may not
        // exceed 999,999,999,999.99.
        if (lines.Count >= 100 || line.Amount <= 0 || lines.Sum(item => item.Amount) + line.Amount > 999_999_999_999.99m)
        {
            StatusMessage.Text = "Stavka ili ukupan iznos je van podržanog opsega.";
            return;
        }
        lines.Add(line);
        RefreshCart();
        ItemName.Clear();
        Quantity.Text = "1";
        Price.Clear();
        ItemName.Focus();
        StatusMessage.Text = "Stavka je dodata.";
    }

    private void RemoveLine(object sender, RoutedEventArgs e)
    {
        if (Cart.SelectedIndex < 0)
        {
            return;
        }
        // Cart is rebuilt from lines in the same order, so its selected index is the list index.
        lines.RemoveAt(Cart.SelectedIndex);
        RefreshCart();
    }

    private void CartSelectionChanged(object sender, RoutedEventArgs e) =>
        Remove.IsEnabled = Cart.SelectedIndex >= 0;

    private async void IssueReceipt(object sender, RoutedEventArgs e) =>
        await Run(async (device, address) =>
        {
            var checkout = new LpfrTrainingCheckout(device, address, journal);
            // The selected InvoiceType item's Tag holds the name of a SandboxSaleType value.
            var kind = Enum.Parse<SandboxSaleType>((string)((ComboBoxItem)InvoiceType.SelectedItem).Tag);
            // Index 1 is card, 2 is voucher, and any other index, including none selected, is
            // cash.
            var payment = Payment.SelectedIndex switch
            {
                1 => TrainingPayment.Card,
                2 => TrainingPayment.Voucher,
                _ => TrainingPayment.Cash,
            };
            // The cart is passed as is; ShowReceipt empties it only after a receipt comes back.
            var receipt = await checkout.IssueSaleAsync(lines, payment, kind);
            ShowReceipt(receipt);
        });

    private async void RecoverReceipt(object sender, RoutedEventArgs e) =>
        await Run(async (device, address) =>
        {
            // Resends the journal's pending attempt through a checkout bound to the current
            // address and client.
            var receipt = await new LpfrTrainingCheckout(device, address, journal).RecoverAsync();
            ShowReceipt(receipt);
        });

    private void ReferenceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (loaded)
        {
            RefreshActions();
        }
    }

    private async void RefundReceipt(object sender, RoutedEventArgs e) =>
        await IssueRelated(false);

    private async void CopyReceipt(object sender, RoutedEventArgs e) =>
        await IssueRelated(true);

    private Task IssueRelated(bool copy) =>
        Run(async (device, address) =>
        {
            if (Reference.SelectedItem is not SavedLpfrInvoice original)
            {
                throw new InvalidOperationException("Izaberite potpisani račun.");
            }
            // Reads the journal again rather than the issued snapshot, so a refund saved since the
            // last load still blocks a second one; copies skip this check.
            if (!copy && journal.ReadIssued().Any(saved => IsRefundOf(saved, original.Receipt.InvoiceNumber)))
            {
                throw new InvalidOperationException("Za ovaj račun je već sačuvana refundacija.");
            }
            var buyerId = BuyerId.Text.Trim();
            var checkout = new LpfrTrainingCheckout(device, address, journal);
            var receipt = await checkout.IssueRelatedAsync(
                original,
                copy,
                buyerId.Length == 0 ? null : buyerId);
            ShowReceipt(receipt);
        });

    /// <summary>
    /// True only when the stored request is a refund, not a copy, and its referentDocumentNumber
    /// equals the given invoice number.
    /// </summary>
    private static bool IsRefundOf(SavedLpfrInvoice saved, string number)
    {
        using var document = JsonDocument.Parse(saved.Attempt.RequestBody);
        var root = document.RootElement;
        return root.GetProperty("transactionType").GetInt32() == (int)TransactionKind.Refund &&
               root.GetProperty("invoiceType").GetInt32() != (int)InvoiceKind.Copy &&
               root.TryGetProperty("referentDocumentNumber", out var reference) &&
               reference.GetString() == number;
    }

    private void LoadIssued()
    {
        // ToArray takes a snapshot, so later journal writes show only after the next LoadIssued.
        issued = journal.ReadIssued().ToArray();
        Reference.ItemsSource = issued;
    }

    private void ShowReceipt(LpfrInvoiceResult receipt)
    {
        // Renders first, then reloads issued so Reference and refund checks include the new
        // receipt, then clears the buyer and cart.
        var printed = RenderReceipt(receipt);
        LoadIssued();
        BuyerId.Clear();
        lines.Clear();
        RefreshCart();
        StatusMessage.Text =
            printed
                ? "Razvojni L-PFR je potpisao probni račun. Broj, žurnal i QR su sačuvani."
                : "Probni račun je sačuvan. QR prikaz nije dostupan.";
    }

    private bool RenderReceipt(LpfrInvoiceResult receipt)
    {
        ReceiptNumber.Text = receipt.InvoiceNumber;
        ReceiptJournal.Text = receipt.Journal;
        ReceiptQr.Source = DecodeQr(receipt.VerificationQrCode);
        // Without a decodable QR the image is hidden and printing is disabled, because
        // PrintReceipt needs the bitmap.
        ReceiptQr.Visibility = ReceiptQr.Source is null ? Visibility.Collapsed : Visibility.Visible;
        PrintReceiptButton.IsEnabled = ReceiptQr.Source is not null;
        return ReceiptQr.Source is not null;
    }

    /// <summary>The receipt's QR image from its base64 text, or null when it does not decode.</summary>
    internal static BitmapSource? DecodeQr(string base64)
    {
        try
        {
            // OnLoad reads all pixels during EndInit, so the stream can be disposed when the using
            // block ends; Freeze makes the bitmap immutable and usable from other threads.
            using (var image = new MemoryStream(Convert.FromBase64String(base64)))
            {
                var source = new BitmapImage();
                source.BeginInit();
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.StreamSource = image;
                source.EndInit();
                source.Freeze();
                return source;
            }
        }
        catch (Exception error) when (error is FormatException or NotSupportedException or IOException or InvalidDataException)
        {
            return null;
        }
    }

    private async void PrintReceipt(object sender, RoutedEventArgs e)
    {
        // Printing needs both the decoded QR and non-blank journal text.
        if (busy ||
            ReceiptQr.Source is not BitmapSource qr ||
            string.IsNullOrWhiteSpace(ReceiptJournal.Text))
        {
            return;
        }
        busy = true;
        // Disables both the shared controls and the print button to prevent a second print or
        // device action meanwhile.
        Controls.IsEnabled = false;
        PrintReceiptButton.IsEnabled = false;
        try
        {
            StatusMessage.Text = "Izaberite ESC/POS štampač podešen za izabranu širinu papira.";
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true)
            {
                StatusMessage.Text = "Štampa je otkazana.";
                return;
            }
            // Index 1 selects 576 pixels, anything else 384; this width is passed to Render.
            var width = PrintWidth.SelectedIndex == 1 ? 576 : 384;
            var queue = dialog.PrintQueue.FullName;
            // Rendering stays on the UI thread, while encoding and sending to the queue run on the
            // thread pool.
            var pixels = ThermalReceipt.Render(ReceiptJournal.Text, qr, width);
            await Task.Run(() => ThermalReceipt.Send(
                queue,
                ThermalReceipt.Encode(pixels),
                "E-SIR · račun"));
            StatusMessage.Text = "Probni račun je poslat u red za štampu.";
        }
        catch (Exception error) when (
            error is Win32Exception or IOException or InvalidDataException or PrintSystemException)
        {
            StatusMessage.Text = "Štampač nije prihvatio račun. Proverite lokalni ESC/POS red.";
        }
        finally
        {
            // Runs on cancel, success or a caught failure, restoring controls and recomputing
            // button states.
            busy = false;
            Controls.IsEnabled = true;
            PrintReceiptButton.IsEnabled = true;
            RefreshActions();
        }
    }

    private async Task Run(Func<LpfrClient, Uri, Task> action)
    {
        // A second action started while one is running is ignored silently.
        if (busy)
        {
            return;
        }
        busy = true;
        Controls.IsEnabled = false;
        StatusMessage.Text = "Povezivanje sa L-PFR-om…";
        try
        {
            // The address is parsed from the box on every action, inside the try, and a new client
            // is disposed after the action completes.
            var address = LpfrSandboxSettings.ParseAddress(Address.Password);
            using var device = new LpfrClient(address);
            await action(device, address);
        }
        catch (OutcomeUnknownException error)
        {
            // Only the message is shown; the finally block's RefreshActions then enables Recover
            // if the journal holds a pending attempt.
            StatusMessage.Text = error.Message;
        }
        catch (InvalidOperationException error)
        {
            StatusMessage.Text = error.Message;
        }
        catch (Exception error) when (
            error is HttpRequestException or OperationCanceledException or JsonException or InvalidDataException)
        {
            // Device or response failures clear ready, while local journal failures below keep it
            // and only warn.
            ready = false;
            StatusMessage.Text = "L-PFR nije dostupan ili je vratio neispravan odgovor.";
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or CryptographicException)
        {
            StatusMessage.Text = "Lokalni žurnal nije dostupan. Proverite zapis pre sledećeg izdavanja.";
        }
        finally
        {
            busy = false;
            Controls.IsEnabled = true;
            RefreshActions();
        }
    }

    private void RefreshCart()
    {
        // Quantity uses the Serbian culture's default format and price uses N2, matching the total
        // line.
        Cart.ItemsSource = lines
            .Select(line => $"{line.Name} · {line.Quantity.ToString(Serbian)} × {line.UnitPrice.ToString("N2", Serbian)} · {line.TaxLabel}")
            .ToArray();
        Total.Text = $"Ukupno {lines.Sum(line => line.Amount).ToString("N2", Serbian)} RSD";
        RefreshActions();
    }

    private void RefreshActions()
    {
        try
        {
            // Reading journal.Pending can throw; the catch then disables every issuing action
            // until a later refresh succeeds.
            var pending = journal.Pending is not null;
            Recover.IsEnabled = pending;
            Add.IsEnabled = ready && !pending;
            Issue.IsEnabled = ready && !pending && lines.Count != 0;
            var original = Reference.SelectedItem as SavedLpfrInvoice;
            // Refund and Copy start disabled and are enabled only when ready, nothing is pending
            // and an invoice is selected.
            Refund.IsEnabled = false;
            Copy.IsEnabled = false;
            if (ready && !pending && original is not null)
            {
                using var document = JsonDocument.Parse(original.Attempt.RequestBody);
                var type = document.RootElement.GetProperty("invoiceType").GetInt32();
                // Refund needs a non-copy sale with no refund in the issued snapshot; Copy needs a
                // Normal invoice.
                Refund.IsEnabled =
                    type != (int)InvoiceKind.Copy &&
                    document.RootElement.GetProperty("transactionType").GetInt32() == (int)TransactionKind.Sale &&
                    !issued.Any(saved => IsRefundOf(saved, original.Receipt.InvoiceNumber));
                Copy.IsEnabled = type == (int)InvoiceKind.Normal;
            }
        }
        catch (Exception error) when (
            error is IOException or InvalidDataException or UnauthorizedAccessException or
                CryptographicException or JsonException)
        {
            Recover.IsEnabled = false;
            Add.IsEnabled = false;
            Issue.IsEnabled = false;
            Refund.IsEnabled = false;
            Copy.IsEnabled = false;
            StatusMessage.Text = "Lokalni žurnal nije čitljiv. Izdavanje je blokirano.";
        }
    }

    /// <summary>
    /// The comma becomes a decimal point, and only digits with one point are accepted; zero fails,
    /// and "1.005" with precision 2 fails because rounding gives 1.00.
    /// </summary>
    private static bool TryDecimal(string input, int precision, decimal limit, out decimal amount)
    {
        return decimal.TryParse(
            input.Trim().Replace(',', '.'),
            NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out amount) &&
            amount > 0 &&
            amount <= limit &&
            decimal.Round(amount, precision) == amount;
    }
}
