using System.Net;
using Melvira.Kasa.Fiscal.Pfr.V3;
using Melvira.Kasa.Stubs;
using Microsoft.AspNetCore.Builder;

namespace Melvira.Kasa.Tests;

/// <summary>Both stand-ins on a loopback port; the sandbox L-PFR address is reached through them as a proxy.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    private readonly WebApplication app = StandIns.Create(["--urls", "http://127.0.0.1:0"]);

    public Uri Address { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        await app.StartAsync();
        Address = new Uri(app.Urls.First());
        HttpClient.DefaultProxy = new WebProxy(Address, BypassOnLocal: true);
    }

    public async Task DisposeAsync() => await app.DisposeAsync();
}

[CollectionDefinition("stand-ins")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;

/// <summary>An in-memory ITrainingJournal; OnBegin lets a test act once the attempt is journaled.</summary>
internal sealed class MemoryTrainingJournal : ITrainingJournal
{
    public readonly List<SavedLpfrInvoice> Saved = [];
    public Action? OnBegin;

    public TrainingAttempt? Pending { get; private set; }

    public void Begin(TrainingAttempt attempt)
    {
        Pending = attempt;
        OnBegin?.Invoke();
    }

    public void Complete(TrainingAttempt attempt, LpfrInvoiceResult result)
    {
        Saved.Add(new SavedLpfrInvoice(attempt, result));
        Pending = null;
    }

    public LpfrInvoiceResult? FindSaved(string requestId) => Saved.FirstOrDefault(s => s.Attempt.RequestId == requestId)?.Receipt;
}
