using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Melvira.Kasa.Fiscal.Pfr.V3;

namespace Melvira.Kasa.Sync;

/// <summary>
/// HTTP client of the shop's server, the device token sent as Bearer. Paths under the server's
/// address:
///   POST api/v1/invoices                 the checkout payload → 201 {data}, or 4xx {message, errors}
///   GET  api/v1/invoices/{external_id}   → 200 {data}, 404 when the server has no such request
///   POST api/v1/receipts                 a receipt signed on the till → 2xx, 401/403, 4xx {message}
/// </summary>
public sealed class DeviceApi(Uri server) : IDisposable
{
    private static readonly JsonSerializerOptions Wire =
        new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly HttpClient http = new() { BaseAddress = server };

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
        using var request = new HttpRequestMessage(method, path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request, cancellationToken);
        return (response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken));
    }

    public void Dispose() => http.Dispose();
}
