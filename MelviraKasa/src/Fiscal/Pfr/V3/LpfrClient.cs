/*
 * Wraps the fiscal device's V3 endpoints in typed calls on one HttpClient rooted at the given
 * base. The paths, such as v3/status, are relative, so the base must end in a slash or its last
 * segment is replaced. Invoice sends and lookups both finish in Result, which parses the body and
 * keeps its raw text.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Melvira.Kasa.Fiscal.Pfr.V3;

/// <summary>
/// HTTP client of the L-PFR's V3 API under the given base (".../api/"): v3/attention, v3/status,
/// v3/pin, v3/invoices and v3/invoices/request/{requestId}. A failed status throws
/// HttpRequestException.
/// </summary>
public sealed class LpfrClient(Uri apiBase) : IDisposable
{
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http = new() { BaseAddress = apiBase };

    public async Task AttentionAsync(CancellationToken cancellationToken = default)
    {
        using var response = await http.GetAsync("v3/attention", cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<LpfrStatus> GetStatusAsync(CancellationToken cancellationToken = default)
        => await http.GetFromJsonAsync<LpfrStatus>("v3/status", Json, cancellationToken)
            ?? throw new InvalidDataException("L-PFR nije vratio stanje.");

    /// <summary>The PIN goes as a JSON string; the answer is a code such as "0100".</summary>
    public async Task<LpfrPinResult> VerifyPinAsync(string pin, CancellationToken cancellationToken = default)
    {
        using var response = await http.PostAsJsonAsync("v3/pin", pin, Json, cancellationToken);
        response.EnsureSuccessStatusCode();
        // The device answers with a JSON string, so whitespace and then the quotes are stripped: a
        // body of "0100" gives 0100.
        return new LpfrPinResult((await response.Content.ReadAsStringAsync(cancellationToken)).Trim().Trim('"'));
    }

    public async Task<LpfrInvoiceResult> SendInvoiceAsync(
        string requestId, byte[] payload, CancellationToken cancellationToken = default)
    {
        // The payload is already JSON and goes out byte for byte.
        using var request = new HttpRequestMessage(HttpMethod.Post, "v3/invoices")
        {
            Content = new ByteArrayContent(payload) { Headers = { ContentType = new("application/json") } },
        };
        // The same RequestId later lets FindLastSignedInvoiceAsync ask what the device signed for
        // this send.
        request.Headers.Add("RequestId", requestId);
        using var response = await http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await Result(response, cancellationToken);
    }

    /// <summary>The invoice the device signed for this RequestId, or null when it has none.</summary>
    public async Task<LpfrInvoiceResult?> FindLastSignedInvoiceAsync(
        string requestId, CancellationToken cancellationToken = default)
    {
        using var response = await http.GetAsync($"v3/invoices/request/{Uri.EscapeDataString(requestId)}", cancellationToken);
        // 404 is the normal answer when nothing was signed for this id, not an error; any other
        // failure status still throws.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();
        return await Result(response, cancellationToken);
    }

    private static async Task<LpfrInvoiceResult> Result(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // The with copy sets RawJson to the exact body text beside the parsed fields.
        return (JsonSerializer.Deserialize<LpfrInvoiceResult>(body, Json)
            ?? throw new InvalidDataException("L-PFR nije vratio račun.")) with { RawJson = body };
    }

    public void Dispose() => http.Dispose();
}
