using Melvira.Kasa.Fiscal.Invoices;
using Melvira.Kasa.Fiscal.Pfr.V3;
using Melvira.Kasa.Sync;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Melvira.Kasa.Tests;

[Collection("stand-ins")]
public class ServerSyncTests(StandInFixture standIns) : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("melvira-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// One line of Kroasan at 120 per unit. Payment defaults to exactly 120 × quantity, and refunds
    /// get the buyer ID they need.
    /// </summary>
    private static InvoiceDraft Draft(TransactionKind transaction, decimal quantity, decimal? paid = null) =>
        new(InvoiceKind.Normal, transaction, [new DraftLine("Kroasan", quantity, 120m, ["Ђ"], ProductId: "p-2")],
            [new DraftPayment(PaymentKind.Cash, paid ?? 120m * quantity)], "Ana Vlasnik",
            transaction == TransactionKind.Refund ? "10:100000008" : null);

    private async Task<(DeviceApi Api, ServerCheckout Checkout, FileReceiptJournal Journal)> Paired(string code)
    {
        var api = new DeviceApi(standIns.Address);
        var journal = new FileReceiptJournal(folder);
        // Pairing uses up the code, so callers must pass a code no other test uses.
        return (api, new ServerCheckout(api, (await api.PairAsync(code)).Token, journal, TimeProvider.System), journal);
    }

    [Fact]
    public async Task PairPullCatalogAndLogIn()
    {
        using var api = new DeviceApi(standIns.Address);
        var pairing = await api.PairAsync("482913");
        var reused = await Assert.ThrowsAsync<InvalidOperationException>(() => api.PairAsync("482913"));
        Assert.Contains("već iskorišćen", reused.Message);

        // With no ETag, the full catalog comes back as Updated.
        var catalog = Assert.IsType<CatalogResult.Updated>(await api.PullCatalogAsync(pairing.Token, null)).Catalog;
        Assert.Equal("100000008", catalog.Tenant.Pib);
        Assert.Equal(189.99m, catalog.Products.Single(p => p.Code == "003").Price);
        Assert.Equal(new PinPolicy(3, 5), catalog.Pin);
        Assert.Equal("c-2", new CashierLogin(catalog).Identify("2222")?.Id);

        // Sending the catalog's ETag back gets 304, reported as NotModified. An unknown token gets
        // 401, reported as Revoked.
        Assert.IsType<CatalogResult.NotModified>(await api.PullCatalogAsync(pairing.Token, catalog.ETag));
        Assert.IsType<CatalogResult.Revoked>(await api.PullCatalogAsync("opozvan", catalog.ETag));
        // Nothing listens on port 1, so the failed connection is reported as Offline rather than
        // thrown.
        using var closed = new DeviceApi(new Uri("http://127.0.0.1:1/"));
        Assert.IsType<CatalogResult.Offline>(await closed.PullCatalogAsync(pairing.Token, null));
    }

    [Theory]
    [InlineData("""[{"id":"c-1","name":"Ana","role":"owner"}]""", "[]")]
    [InlineData("[]", """[{"id":"p-1","code":"001","name":"Hleb","unit":"kom","labels":[],"favorite":true}]""")]
    public async Task CatalogMissingACashierHashOrAPriceIsRefused(string cashiers, string products)
    {
        // Port 0 lets the system pick a free port, and server.Urls gives the real address. This
        // server checks no token, so any token works.
        await using var server = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // The first case leaves pin_hash off a cashier; the second leaves price off a product.
        server.MapGet("/api/v1/sync/catalog", () => Results.Text($$$"""
            {"tenant":{"id":"t-1","name":"Radnja","pib":"100000008"},"location":{"id":"l-1","name":"Kasa"},
             "products":{{{products}}},"cashiers":{{{cashiers}}},"pin":{"max_attempts":3,"lockout_minutes":5}}
            """, "application/json"));
        await server.StartAsync();
        using var api = new DeviceApi(new Uri(server.Urls.First()));
        await Assert.ThrowsAsync<InvalidDataException>(() => api.PullCatalogAsync("t", null));
    }

    [Fact]
    public async Task SaleThenRefundsWithinWhatIsLeft()
    {
        var (api, checkout, journal) = await Paired("573024");
        using var _ = api;

        // A sale of 2 × 120 = 240 is issued, synced and journaled, with nothing left pending.
        var sale = await checkout.IssueAsync(Draft(TransactionKind.Sale, 2), null, "c-1");
        Assert.Equal(240m, sale.Receipt.TotalAmount);
        Assert.Null(journal.Pending);
        Assert.True(journal.IsSynced(sale.Attempt.RequestId));
        Assert.Equal(sale.Receipt, Assert.Single(journal.Issued()).Receipt);

        // A refund of 1.5 × 120 = 180 is made against the sale.
        await checkout.IssueAsync(Draft(TransactionKind.Refund, 1.5m), checkout.ReferentFor(sale), "c-2");
        // Built from the journal's entry, the referent now counts the 180 already refunded.
        var referent = checkout.ReferentFor(journal.Issued()[0]);
        Assert.Equal(180m, referent!.AlreadyRefunded);

        var over = await Assert.ThrowsAsync<PfrRejectedException>(
            () => checkout.IssueAsync(Draft(TransactionKind.Refund, 1), referent, "c-2"));
        Assert.Equal("Refundacija (120.00) je veća od preostalog iznosa računa (60.00).", over.Message);
        Assert.Null(journal.Pending);
        Assert.Equal(2, journal.Issued().Count);
    }

    [Fact]
    public async Task RefusalAndUnknownOutcome()
    {
        var (api, checkout, journal) = await Paired("664135");
        using var _ = api;

        // Paying 100 against 120 is refused with the server's message, and nothing is left
        // pending.
        var refused = await Assert.ThrowsAsync<PfrRejectedException>(
            () => checkout.IssueAsync(Draft(TransactionKind.Sale, 1, paid: 100m), null, "c-3"));
        Assert.Equal("Zbir plaćanja (100.00) nije jednak iznosu računa (120.00).", refused.Message);
        Assert.Null(journal.Pending);

        // An already cancelled token ends the issue with an unknown outcome, while its attempt
        // stays pending in the journal.
        await Assert.ThrowsAsync<OutcomeUnknownException>(
            () => checkout.IssueAsync(Draft(TransactionKind.Sale, 1), null, "c-3", new CancellationToken(canceled: true)));
        var pending = Assert.IsType<IssueAttempt>(journal.Pending);
        var blocked = await Assert.ThrowsAsync<OutcomeUnknownException>(() => checkout.IssueAsync(Draft(TransactionKind.Sale, 1), null, "c-3"));
        Assert.Contains(pending.RequestId, blocked.Message);

        var gone = await Assert.ThrowsAsync<PfrRejectedException>(() => checkout.RecoverAsync());
        Assert.Contains("NIJE izdat", gone.Message);
        Assert.Null(journal.Pending);
        Assert.Empty(journal.Issued());
        await checkout.IssueAsync(Draft(TransactionKind.Sale, 1), null, "c-3");
    }

    [Fact]
    public async Task ReceiptSyncUploadsWaitingReceiptsAndStopsAtRevoked()
    {
        using var api = new DeviceApi(standIns.Address);
        var token = (await api.PairAsync("755246")).Token;
        var journal = new FileReceiptJournal(folder);
        // Two receipts are journaled as issued: one with sealed data and one with an empty value.
        // Each invoice number ends with the digit taken from its ID.
        foreach (var (id, sealedData) in new[] { ("r1", "ZGF0YQ=="), ("r2", "") })
        {
            var attempt = new IssueAttempt(id, "L-PFR", "RX4F7Y5L", InvoiceKind.Normal, TransactionKind.Sale, 120m, "{}", "c-1",
                DateTimeOffset.UtcNow);
            journal.Begin(attempt);
            journal.Complete(attempt, new LpfrInvoiceResult($"RX4F7Y5L-RX4F7Y5L-{id[1]}", "2026-12-14T10:00:00.000+01:00", "1/1",
                "RX4F7Y5L", sealedData, 120m, "https://sandbox.suf.purs.gov.rs/v/?vl=1", "iVBORw0K", "PROMET PRODAJA"));
        }

        // With a revoked token nothing uploads, and both receipts stay waiting.
        var revoked = await ReceiptSync.RunAsync(journal, api, "opozvan");
        Assert.Equal((0, 2, true), (revoked.Uploaded, revoked.Waiting, revoked.Revoked));

        var report = await ReceiptSync.RunAsync(journal, api, token);
        Assert.Equal((1, 1), (report.Uploaded, report.Waiting));
        Assert.Equal("Račun nema potpisane podatke (encrypted_internal_data).", Assert.Single(report.Problems));
        Assert.True(journal.IsSynced("r1"));
        Assert.False(journal.IsSynced("r2"));
    }
}
