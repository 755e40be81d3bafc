/*
 * Runs one till window. At start it loads the settings, the device credentials for the saved
 * server and the last catalog; pairing saves the server's token, and Sync pulls the catalog and
 * then uploads journaled receipts. A cashier logs in by PIN against the catalog's cashiers, fills
 * the cart from product buttons and issues a receipt through ServerCheckout inside Run, which
 * turns failures into messages. The busy flag allows one server action at a time. Refresh
 * recomputes the buttons from busy, pairing, cashier, cart and any pending journal attempt.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Melvira.Kasa.Fiscal.Invoices;
using Melvira.Kasa.Fiscal.Pfr.V3;
using Melvira.Kasa.Sync;

namespace Melvira.Kasa.Windows;

/// <summary>
/// The till: pairing with the shop's server, sync, PIN login, the sale and its receipt. Only one
/// server action runs at a time.
/// </summary>
public partial class KasaWindow : Window
{
    private static readonly CultureInfo Serbian = CultureInfo.GetCultureInfo("sr-Latn-RS");
    private static readonly string CatalogFile = Path.Combine(KasaSettings.Folder, "katalog.json");
    /// <summary>
    /// Holds issued receipts and the attempt still pending; ServerCheckout, ReceiptSync and
    /// JournalWindow all work on this one instance.
    /// </summary>
    private readonly FileReceiptJournal journal = new(Path.Combine(KasaSettings.Folder, "Žurnal"));
    private readonly List<DraftLine> lines = [];
    private KasaSettings settings = KasaSettings.Default;
    private DevicePairing? pairing;
    private LocalCatalog? catalog;
    private CatalogCashier? cashier;
    /// <summary>
    /// Wrong PINs in a row; reset on a good PIN and when a lockout starts.
    /// </summary>
    private int wrongPins;
    /// <summary>
    /// Login is refused before this moment; the default lies in the past, so there is no lock at
    /// start.
    /// </summary>
    private DateTimeOffset lockedUntil;
    /// <summary>
    /// True while a server action runs; PairClick, Sync and Run check it, so a second click does
    /// nothing or gets a message.
    /// </summary>
    private bool busy;

    public KasaWindow()
    {
        InitializeComponent();
        try
        {
            settings = KasaSettings.Load();
            ApiAddress.Text = settings.Api?.ToString() ?? "";
            pairing = settings.Api is null ? null : DeviceCredentials.Load(settings.Api);
            if (File.Exists(CatalogFile)) catalog = JsonSerializer.Deserialize<LocalCatalog>(File.ReadAllBytes(CatalogFile));
            Products.ItemsSource = catalog?.Products;
            if (pairing is null) Message.Text = "Unesite adresu servera i kod za uparivanje.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            Message.Text = "Sačuvana podešavanja ili katalog nisu čitljivi.";
        }
        Refresh();
    }

    private async void PairClick(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        if (!Uri.TryCreate(ApiAddress.Text.Trim(), UriKind.Absolute, out var api) || api.Scheme is not ("http" or "https"))
        {
            Message.Text = "Unesite adresu servera (http:// ili https://).";
            return;
        }
        busy = true;
        try
        {
            using var device = new DeviceApi(api);
            pairing = await device.PairAsync(PairingCode.Text.Trim());
            // The token is saved under this address, and the address becomes the settings' Api,
            // which Sync and Run read.
            DeviceCredentials.Save(api, pairing);
            settings = settings with { Api = api };
            settings.Save();
            PairingCode.Clear();
        }
        catch (InvalidOperationException error) { Message.Text = error.Message; }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or JsonException or InvalidDataException)
        {
            Message.Text = "Server nije dostupan ili je vratio neispravan odgovor.";
        }
        finally { busy = false; }
        // Sync comes after busy is cleared because it returns at once while busy; if this pairing
        // failed, an earlier one still in memory is synced.
        if (pairing is not null) await Sync();
    }

    private async void SyncClick(object sender, RoutedEventArgs e) => await Sync();

    /// <summary>The catalog pull, then the upload of receipts not yet on the server.</summary>
    private async Task Sync()
    {
        // Api is read once here, so the whole sync talks to one address.
        if (busy || pairing is null || settings.Api is not { } api) return;
        busy = true;
        Refresh();
        try
        {
            using var device = new DeviceApi(api);
            // The kept ETag lets the server answer 304 when nothing changed; without a catalog the
            // full one is fetched.
            switch (await device.PullCatalogAsync(pairing.Token, catalog?.ETag))
            {
                case CatalogResult.Updated updated:
                    catalog = updated.Catalog;
                    KasaSettings.WriteFile(CatalogFile, JsonSerializer.SerializeToUtf8Bytes(catalog));
                    Products.ItemsSource = catalog.Products;
                    break;
                case CatalogResult.Revoked:
                    // Returning inside try still runs finally, so busy is cleared and Refresh
                    // shows the unpaired state.
                    Unpair();
                    return;
                case CatalogResult.Offline:
                    Message.Text = "Server nije dostupan; radi se sa sačuvanim katalogom.";
                    // Receipts are not uploaded when the catalog pull found the server offline.
                    return;
            }
            // NotModified matches no case and reaches this point with the saved catalog, as
            // Updated does.
            var report = await ReceiptSync.RunAsync(journal, device, pairing.Token);
            if (report.Revoked)
            {
                Unpair();
                return;
            }
            Message.Text = $"Katalog je ažuran. Preneto računa: {report.Uploaded}, čeka prenos: {report.Waiting}."
                + (report.Offline ? " Server nije dostupan." : "")
                + string.Concat(report.Problems.Select(problem => " " + problem));
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or JsonException or InvalidDataException
            or FormatException or IOException or UnauthorizedAccessException)
        {
            Message.Text = "Sinhronizacija nije uspela. Pokušajte ponovo.";
        }
        finally
        {
            busy = false;
            Refresh();
        }
    }

    private void Unpair()
    {
        // Api is set here, since Unpair is only called from Sync after its Api check.
        DeviceCredentials.Delete(settings.Api!);
        pairing = null;
        cashier = null;
        CashierName.Text = "";
        Message.Text = "Server je opozvao ovu kasu. Uparite je ponovo novim kodom.";
    }

    private void LoginClick(object sender, RoutedEventArgs e)
    {
        var pin = Pin.Password;
        // Cleared at once, so the typed PIN does not stay in the box, even on a refused login.
        Pin.Clear();
        if (catalog is null)
        {
            Message.Text = "Katalog sa blagajnicima još nije preuzet. Sinhronizujte kasu.";
            return;
        }
        // During a lockout the PIN is not checked, so tries made then do not count.
        if (DateTimeOffset.Now < lockedUntil)
        {
            Message.Text = $"Prijava je zaključana do {lockedUntil.ToLocalTime():HH:mm}.";
            return;
        }
        cashier = new CashierLogin(catalog).Identify(pin);
        // && stops at a found cashier, so only a miss increments. With MaxAttempts 3, the third
        // miss in a row locks login for LockoutMinutes and the count starts over.
        if (cashier is null && ++wrongPins >= catalog.Pin.MaxAttempts)
        {
            wrongPins = 0;
            lockedUntil = DateTimeOffset.Now.AddMinutes(catalog.Pin.LockoutMinutes);
            Message.Text = $"Pogrešan PIN {catalog.Pin.MaxAttempts} puta zaredom. Prijava je zaključana {catalog.Pin.LockoutMinutes} min.";
        }
        else if (cashier is null) Message.Text = "Pogrešan PIN.";
        else
        {
            wrongPins = 0;
            Message.Text = "";
        }
        // A refused PIN also signs out whoever was logged in, since cashier was overwritten with
        // null.
        CashierName.Text = cashier is null ? "" : $"{cashier.Name} ({cashier.Role})";
        Refresh();
    }

    private void LogoutClick(object sender, RoutedEventArgs e)
    {
        cashier = null;
        CashierName.Text = "";
        Refresh();
    }

    private void ProductClick(object sender, RoutedEventArgs e)
    {
        var product = (CatalogProduct)((Button)sender).Tag;
        // A second click on the same product adds one more unit to its line.
        var index = lines.FindIndex(line => line.ProductId == product.Id);
        if (index >= 0) lines[index] = lines[index] with { Quantity = lines[index].Quantity + 1 };
        else lines.Add(new DraftLine(product.Name, 1, product.Price, product.Labels, product.Gtin, null, product.Id));
        Refresh();
    }

    private void RemoveClick(object sender, RoutedEventArgs e)
    {
        if (Cart.SelectedIndex < 0) return;
        // Cart rows are built from lines in the same order, so the selected index is the line's
        // index.
        lines.RemoveAt(Cart.SelectedIndex);
        Refresh();
    }

    /// <summary>
    /// Each line's unit price is rounded to 2 places, then its amount, and the total sums those: 3
    /// × 33.333 gives 33.33 × 3 = 99.99.
    /// </summary>
    private decimal CartTotal => lines.Sum(l => InvoiceRules.Round(InvoiceRules.Round(l.UnitPrice, 2) * l.Quantity, 2));

    private async void IssueClick(object sender, RoutedEventArgs e)
    {
        // The pattern copies the cashier into seller, so a logout during the await leaves the
        // seller unchanged.
        if (cashier is not { } seller || lines.Count == 0) return;
        var kind = Enum.Parse<PaymentKind>((string)((ComboBoxItem)Payment.SelectedItem).Tag);
        var total = CartTotal;
        decimal? change = null;
        if (kind == PaymentKind.Cash)
        {
            // A dot becomes a comma, so 1500.50 and 1500,50 both parse under the Serbian culture;
            // thousands separators and signs are refused.
            if (!decimal.TryParse(Received.Text.Trim().Replace('.', ','), NumberStyles.AllowDecimalPoint, Serbian, out var received)
                || received < total)
            {
                Message.Text = "Unesite primljeni iznos, najmanje koliko je ukupno.";
                return;
            }
            // For 2000 received against 1850.40 the change is 149.60; the payment itself is
            // recorded as the exact total.
            change = received - total;
        }
        // ToList hands the draft its own list, so clearing the cart later leaves it intact.
        var draft = new InvoiceDraft(InvoiceKind.Normal, TransactionKind.Sale, lines.ToList(),
            [new DraftPayment(kind, total)], seller.Name);
        IssuedReceipt? issued = null;
        // issued is set inside the lambda only when IssueAsync returns; otherwise Run's message,
        // or a fallback, explains why.
        var error = await Run(async checkout => issued = await checkout.IssueAsync(draft, null, seller.Id));
        if (issued is null)
        {
            Message.Text = error ?? "Račun nije izdat.";
            return;
        }
        // The cart is cleared only once a receipt came back, so a failed issue keeps it for
        // another try.
        lines.Clear();
        Received.Clear();
        Refresh();
        ShowResult(issued, change, kind == PaymentKind.Cash);
    }

    private async void RecoverClick(object sender, RoutedEventArgs e)
    {
        IssuedReceipt? recovered = null;
        var error = await Run(async checkout => recovered = await checkout.RecoverAsync());
        if (recovered is null) Message.Text = error ?? "Račun nije potvrđen.";
        else ShowResult(recovered, null, false);
    }

    /// <summary>
    /// Runs one action against the server's checkout; null on success, else the message to show.
    /// </summary>
    internal async Task<string?> Run(Func<IKasaCheckout, Task> action)
    {
        if (busy) return "Sačekajte da se završi prethodna radnja.";
        if (pairing is null || settings.Api is not { } api) return "Kasa nije uparena sa serverom.";
        busy = true;
        Refresh();
        try
        {
            using var device = new DeviceApi(api);
            // The DeviceApi lives only for this action and is disposed after it, so the action
            // must finish all its requests before its task completes.
            await action(new ServerCheckout(device, pairing.Token, journal, TimeProvider.System));
            return null;
        }
        catch (Exception error) when (error is OutcomeUnknownException or PfrRejectedException or InvalidInvoiceException
            or InvalidOperationException)
        {
            return error.Message;
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or JsonException or InvalidDataException)
        {
            return "Server nije dostupan ili je vratio neispravan odgovor.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return "Lokalni žurnal nije dostupan. Proverite zapis pre sledećeg izdavanja.";
        }
        finally
        {
            busy = false;
            Refresh();
        }
    }

    /// <summary>Shows the receipt and the change, prints it when a printer is set, and opens the drawer when asked.</summary>
    internal void ShowResult(IssuedReceipt receipt, decimal? change, bool openDrawer)
    {
        ReceiptJournal.Text = receipt.Receipt.Journal;
        ReceiptQr.Source = Qr(receipt);
        ReceiptQr.Visibility = ReceiptQr.Source is null ? Visibility.Collapsed : Visibility.Visible;
        Change.Text = change is { } amount ? $"Kusur: {amount.ToString("N2", Serbian)} RSD" : "";
        Message.Text = $"Račun {receipt.Receipt.InvoiceNumber} je izdat.";
        // The drawer opens only for cash, and only when the settings allow it.
        if (settings.Printer is not null) Print(receipt, openDrawer && settings.Drawer);
    }

    internal void Reprint(IssuedReceipt receipt) => Print(receipt, false);

    /// <summary>
    /// async void: the caller does not wait, and printer failures are caught here and shown instead
    /// of reaching it.
    /// </summary>
    private async void Print(IssuedReceipt receipt, bool openDrawer)
    {
        if (settings.Printer is not { } printer)
        {
            Message.Text = "Štampač nije podešen. Izaberite ga u podešavanjima.";
            return;
        }
        if (Qr(receipt) is not { } qr || string.IsNullOrWhiteSpace(receipt.Receipt.Journal))
        {
            Message.Text = "Račun nema žurnal i QR kod za štampu.";
            return;
        }
        try
        {
            // Rendering stays on this thread, while encoding and spooling run on the thread pool.
            var pixels = ThermalReceipt.Render(receipt.Receipt.Journal, qr, settings.PaperWidth);
            await Task.Run(() => ThermalReceipt.Send(printer, ThermalReceipt.Encode(pixels, openDrawer), "MELVIRA · račun"));
        }
        catch (Exception error) when (error is Win32Exception or IOException)
        {
            Message.Text = "Štampač nije prihvatio račun. Proverite red za štampu.";
        }
    }

    private static BitmapSource? Qr(IssuedReceipt receipt) => LpfrTrainingWindow.DecodeQr(receipt.Receipt.VerificationQrCode ?? "");

    private void JournalClick(object sender, RoutedEventArgs e)
    {
        if (cashier is null)
        {
            Message.Text = "Prijavite se PIN-om da biste videli izdate račune.";
            return;
        }
        // Refresh afterwards, since the dialog works on the same journal.
        new JournalWindow(this, journal, cashier) { Owner = this }.ShowDialog();
        Refresh();
    }

    private void SettingsClick(object sender, RoutedEventArgs e)
    {
        var dialog = new KasaSettingsWindow(settings) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is not { } result) return;
        // The dialog does not edit the server's address, so the one in use is kept.
        settings = result with { Api = settings.Api };
        settings.Save();
    }

    private void TrainingClick(object sender, RoutedEventArgs e)
    {
        try { new LpfrTrainingWindow { Owner = this }.ShowDialog(); }
        catch (IOException) { Message.Text = "L-PFR obuka je već otvorena."; }
    }

    private void Refresh()
    {
        Cart.ItemsSource = lines.Select(l => $"{l.Name} · {l.Quantity.ToString(Serbian)} × {l.UnitPrice.ToString("N2", Serbian)}").ToArray();
        Total.Text = $"Ukupno {CartTotal.ToString("N2", Serbian)} RSD";
        bool pending;
        // An unreadable journal counts as pending, so issuing stays blocked and only Recover is
        // offered.
        try { pending = journal.Pending is not null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            pending = true;
            Message.Text = "Lokalni žurnal nije čitljiv. Izdavanje je blokirano.";
        }
        // While an attempt is pending, issuing is refused and only its check is offered.
        IssueButton.IsEnabled = !busy && !pending && pairing is not null && cashier is not null && lines.Count > 0;
        RecoverButton.IsEnabled = !busy && pending && pairing is not null;
        SyncButton.IsEnabled = PairButton.IsEnabled = !busy;
        // Shown on every idle Refresh while an attempt is pending, replacing the text set before
        // it.
        if (pending && !busy) Message.Text = "Prethodni ishod nije potvrđen. Proverite isti zahtev pre sledećeg računa.";
    }
}
