/*
 * Speaks to the shop's server for one till: PairAsync yields the token that each later call passes
 * in as a Bearer header. The catalog pull and the receipt upload fold network failures into
 * Offline and 401/403 into Revoked, so the caller can keep working from saved data or unpair. The
 * invoice send and lookup instead return the raw status and body for the caller to judge. One
 * HttpClient lives as long as the instance.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Melvira.Kasa.Fiscal.Pfr.V3;

namespace Melvira.Kasa.Sync;

/// <summary>
/// HTTP client of the shop's server, the device token sent as Bearer. Paths under the server's
/// address:
///   POST api/v1/device/pair              {code}, a one-time pairing code → 201 {device_id, token}
///   GET  api/v1/sync/catalog             If-None-Match: the kept ETag → 200 the catalog with its ETag, or 304
///   POST api/v1/invoices                 the checkout payload → 201 {data}, or 4xx {message, errors}
///   GET  api/v1/invoices/{external_id}   → 200 {data}, 404 when the server has no such request
///   POST api/v1/receipts                 a receipt signed on the till → 2xx, 401/403, 4xx {message}
/// </summary>
public sealed class DeviceApi(Uri server) : IDisposable
{
    /// <summary>
    /// snake_case on the wire for the pairing answer and the receipt; the catalog read and the
    /// invoice payload use the web defaults instead.
    /// </summary>
    private static readonly JsonSerializerOptions Wire =
        new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly HttpClient http = new() { BaseAddress = server };

    /// <summary>A refused code throws InvalidOperationException with the server's reason.</summary>
    public async Task<DevicePairing> PairAsync(string code, CancellationToken cancellationToken = default)
    {
        using var response = await http.PostAsJsonAsync("api/v1/device/pair", new { code }, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Any 4xx is a refusal, reported with the server's message when one is found; a 5xx throws
        // HttpRequestException below.
        if ((int)response.StatusCode is >= 400 and < 500)
            throw new InvalidOperationException(ServerCheckout.Message(body) ?? "Server nije prihvatio kod za uparivanje.");
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<DevicePairing>(body, Wire) ?? throw new InvalidDataException("Prazan odgovor servera.");
    }

    public async Task<CatalogResult> PullCatalogAsync(
        string token, string? etag, CancellationToken cancellationToken = default)
    {
        using var request = Request(token, HttpMethod.Get, "api/v1/sync/catalog", null);
        // Sent unparsed, exactly as the kept ETag tag, quotes included.
        if (etag is not null) request.Headers.TryAddWithoutValidation("If-None-Match", etag);
        try
        {
            using var response = await http.SendAsync(request, cancellationToken);
            // Tested before EnsureSuccessStatusCode, which would throw on 304.
            if (response.StatusCode == HttpStatusCode.NotModified) return new CatalogResult.NotModified();
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return new CatalogResult.Revoked();
            response.EnsureSuccessStatusCode();
            var wire = await response.Content.ReadFromJsonAsync<CatalogWire>(cancellationToken)
                ?? throw new InvalidDataException("Prazan odgovor servera.");
            // With no ETag header the tag is null, so the next pull sends no If-None-Match and
            // gets the full catalog.
            return new CatalogResult.Updated(wire.ToCatalog(response.Headers.ETag?.Tag, DateTimeOffset.UtcNow));
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException means offline; a bad body or a cancellation still reaches
            // the caller.
            return new CatalogResult.Offline();
        }
    }

    public Task<(HttpStatusCode Status, string Body)> SendInvoiceAsync(
        string token, Dictionary<string, object?> payload, CancellationToken cancellationToken = default)
        => SendAsync(token, HttpMethod.Post, "api/v1/invoices", JsonContent.Create(payload), cancellationToken);

    public Task<(HttpStatusCode Status, string Body)> FindInvoiceAsync(
        string token, string requestId, CancellationToken cancellationToken = default)
        => SendAsync(token, HttpMethod.Get, $"api/v1/invoices/{Uri.EscapeDataString(requestId)}", null, cancellationToken);

    public async Task<UploadResult> UploadReceiptAsync(
        string token, IssuedReceipt receipt, CancellationToken cancellationToken = default)
    {
        try
        {
            var (status, body) = await SendAsync(token, HttpMethod.Post, "api/v1/receipts",
                JsonContent.Create(receipt, options: Wire), cancellationToken);
            // 401 and 403 come before the general 4xx arm. Any other 4xx is a rejection with the
            // server's message or the code, and everything else, such as 5xx, counts as offline.
            return (int)status switch
            {
                >= 200 and < 300 => new UploadResult.Uploaded(),
                401 or 403 => new UploadResult.Revoked(),
                >= 400 and < 500 => new UploadResult.Rejected(ServerCheckout.Message(body) ?? $"Server je odbio račun ({(int)status})."),
                _ => new UploadResult.Offline(),
            };
        }
        catch (HttpRequestException)
        {
            return new UploadResult.Offline();
        }
    }

    private async Task<(HttpStatusCode Status, string Body)> SendAsync(
        string token, HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        using var request = Request(token, method, path, content);
        using var response = await http.SendAsync(request, cancellationToken);
        // The body is read before the response is disposed; no status throws here.
        return (response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken));
    }

    private static HttpRequestMessage Request(string token, HttpMethod method, string path, HttpContent? content) =>
        new(method, path) { Content = content, Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };

    public void Dispose() => http.Dispose();
}
