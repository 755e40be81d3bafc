/*
 * Drives LpfrClient and LpfrTrainingCheckout against the fixture's training address and against
 * sandbox device addresses built by Sandbox. Each test unlocks the device with a PIN, issues
 * through the checkout, then checks both the receipt and a MemoryTrainingJournal. In that journal,
 * Pending holds an attempt from its start until it completes, and Saved keeps the finished
 * receipts. OnBegin lets a test act at the moment an attempt is journaled, either to prove nothing
 * was journaled or to cancel mid-issue.
 */
using Melvira.Kasa.Fiscal.Pfr.V3;

namespace Melvira.Kasa.Tests;

[Collection("stand-ins")]
public class LpfrTrainingTests(StandInFixture standIns)
{
    /// <summary>
    /// 2 × 120 = 240 plus 1.5 × 99.99 = 149.985, which rounds to 149.99, for 389.99 in total.
    /// </summary>
    private static readonly TrainingLine[] TwoLines = [new("Kafa", 2, 120m, "Ђ"), new("Sok", 1.5m, 99.99m, "Е")];

    /// <summary>
    /// The device name becomes the first path segment, and each test uses its own.
    /// </summary>
    private static Uri Sandbox(string device) => new($"http://devesdc.sandbox.suf.purs.gov.rs:8888/{device}/api/");

    private static async Task Unlock(LpfrClient device)
    {
        // Without this, IssueAsync is refused with a PIN error, as the refusal test shows.
        Assert.True((await device.VerifyPinAsync("1234")).Accepted);
    }

    [Fact]
    public async Task TrainingSaleIsSignedAndCompleted()
    {
        var address = new Uri(standIns.Address, "training/api/");
        using var device = new LpfrClient(address);
        await Unlock(device);
        var journal = new MemoryTrainingJournal();
        var checkout = new LpfrTrainingCheckout(device, address, journal);

        var receipt = await checkout.IssueAsync(TwoLines, TrainingPayment.Cash);

        Assert.Equal(389.99m, receipt.TotalAmount);
        Assert.Equal("RX4F7Y5L", receipt.SignedBy);
        Assert.Contains("OBUKA PRODAJA", receipt.Journal);
        Assert.Contains("\"invoiceNumber\"", receipt.RawJson);
        // After success nothing is pending, and the single saved entry holds the very receipt
        // object that was returned.
        Assert.Null(journal.Pending);
        Assert.Same(receipt, Assert.Single(journal.Saved).Receipt);
        // IssueSaleAsync is refused on this training address.
        await Assert.ThrowsAsync<InvalidOperationException>(() => checkout.IssueSaleAsync(TwoLines, TrainingPayment.Cash, SandboxSaleType.Normal));
    }

    [Fact]
    public async Task SandboxSaleThenItsRefundAndCopy()
    {
        var address = Sandbox("prodaja");
        using var device = new LpfrClient(address);
        // A wrong PIN is reported as Incorrect rather than thrown, and the right PIN still works
        // afterwards.
        Assert.True((await device.VerifyPinAsync("0000")).Incorrect);
        await Unlock(device);
        var journal = new MemoryTrainingJournal();
        var checkout = new LpfrTrainingCheckout(device, address, journal);

        var sale = await checkout.IssueSaleAsync(TwoLines, TrainingPayment.Card, SandboxSaleType.Normal);
        var original = Assert.Single(journal.Saved);

        // A refund without a buyer ID is refused and saves nothing, so the final count is 3: sale,
        // refund and copy.
        await Assert.ThrowsAsync<InvalidOperationException>(() => checkout.IssueRelatedAsync(original, copy: false, buyerId: null));
        var refund = await checkout.IssueRelatedAsync(original, copy: false, buyerId: "10:100000008");
        var copy = await checkout.IssueRelatedAsync(original, copy: true, buyerId: null);

        Assert.Contains("PROMET PRODAJA", sale.Journal);
        Assert.Contains("PROMET REFUNDACIJA", refund.Journal);
        Assert.Contains("KOPIJA PRODAJA", copy.Journal);
        Assert.Equal(sale.TotalAmount, copy.TotalAmount);
        Assert.Equal(3, journal.Saved.Count);
    }

    [Fact]
    public async Task RefusalsComeBeforeAnythingIsJournaled()
    {
        var address = Sandbox("odbijanje");
        using var device = new LpfrClient(address);
        // OnBegin fails the test if any journal entry is begun, so both refusals must come before
        // that step.
        var journal = new MemoryTrainingJournal { OnBegin = () => throw new Xunit.Sdk.XunitException("journaled") };
        var checkout = new LpfrTrainingCheckout(device, address, journal);

        var pin = await Assert.ThrowsAsync<InvalidOperationException>(() => checkout.IssueAsync(TwoLines, TrainingPayment.Cash));
        Assert.Contains("PIN", pin.Message);
        await Unlock(device);
        // Ж is not one of the device's tax labels.
        var label = await Assert.ThrowsAsync<InvalidOperationException>(
            () => checkout.IssueAsync([new TrainingLine("Kafa", 1, 100m, "Ж")], TrainingPayment.Cash));
        Assert.Contains("poreske oznake", label.Message);
        Assert.Null(journal.Pending);
    }

    [Fact]
    public async Task UnconfirmedAttemptBlocksUntilRecovered()
    {
        var address = Sandbox("oporavak");
        using var device = new LpfrClient(address);
        await Unlock(device);
        using var cancel = new CancellationTokenSource();
        // Cancelling inside OnBegin means the attempt is journaled but its send is cut off, so its
        // outcome is unknown.
        var journal = new MemoryTrainingJournal { OnBegin = cancel.Cancel };
        var checkout = new LpfrTrainingCheckout(device, address, journal);

        await Assert.ThrowsAsync<OutcomeUnknownException>(() => checkout.IssueAsync(TwoLines, TrainingPayment.Cash, cancel.Token));
        var pending = Assert.IsType<TrainingAttempt>(journal.Pending);
        journal.OnBegin = null;
        // While that attempt is pending, new issues are blocked, and the message names its request
        // ID.
        var blocked = await Assert.ThrowsAsync<OutcomeUnknownException>(() => checkout.IssueAsync(TwoLines, TrainingPayment.Cash));
        Assert.Contains(pending.RequestId, blocked.Message);
        // Recovery still fails as unknown while the device has no answer for that request ID.
        await Assert.ThrowsAsync<OutcomeUnknownException>(() => checkout.RecoverAsync());

        // The device signs that same request after all, as if its answer had been lost.
        await device.SendInvoiceAsync(pending.RequestId, pending.RequestBody);
        // Now the device knows the request, so recovery turns the pending attempt into a saved
        // receipt under the same ID.
        var recovered = await checkout.RecoverAsync();

        Assert.Equal(389.99m, recovered.TotalAmount);
        Assert.Null(journal.Pending);
        Assert.Same(recovered, journal.FindSaved(pending.RequestId));
    }
}
