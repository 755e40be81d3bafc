// Stand-in for the shop's server, for development and tests only. It follows the paths in
// DeviceApi's comment, with its state in memory: pairing codes and device tokens, the catalog from
// server-seed.json (cashier PINs hashed with BCrypt at start) with its ETag, the invoices it issues
// by external_id, and the receipts the till uploads. It signs nothing for real.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using QRCoder;

namespace Melvira.Kasa.Stubs;

public static class ServerStandIn
{
    public static void Map(WebApplication app)
    {
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "server-seed.json")))!.AsObject();
        var signer = Text(seed["signer"]);
        var codes = seed["pairing_codes"]!.AsArray().Select(Text).ToHashSet();
        var catalog = new JsonObject
        {
            ["tenant"] = seed["tenant"]!.DeepClone(),
            ["location"] = seed["location"]!.DeepClone(),
            ["products"] = seed["products"]!.DeepClone(),
            ["cashiers"] = new JsonArray(seed["cashiers"]!.AsArray().Select(c => (JsonNode)new JsonObject
            {
                ["id"] = Text(c!["id"]), ["name"] = Text(c["name"]), ["role"] = Text(c["role"]),
                ["pin_hash"] = BCrypt.Net.BCrypt.HashPassword(Text(c["pin"])),
            }).ToArray()),
            ["pin"] = seed["pin"]!.DeepClone(),
        }.ToJsonString();
        var etag = $"\"{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(catalog)))[..16]}\"";
        var cashiers = seed["cashiers"]!.AsArray().Select(c => Text(c!["id"])).ToHashSet();
        var tokens = new HashSet<string>();
        var invoices = new Dictionary<string, JsonObject>();
        var issued = new Dictionary<string, (decimal Total, decimal Refunded)>();
        var receipts = new HashSet<string>();
        var gate = new object();

        bool Known(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            lock (gate) return header.StartsWith("Bearer ") && tokens.Contains(header["Bearer ".Length..]);
        }

        app.MapPost("/api/v1/device/pair", async (HttpRequest request) =>
        {
            var code = Text((await JsonNode.ParseAsync(request.Body))?["code"]);
            lock (gate)
            {
                if (!codes.Remove(code))
                    return Results.Json(new { message = "Kod za uparivanje nije važeći ili je već iskorišćen." }, statusCode: 404);
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                tokens.Add(token);
                return Results.Json(new { device_id = $"d-{tokens.Count}", token }, statusCode: 201);
            }
        });

        app.MapGet("/api/v1/sync/catalog", (HttpRequest request, HttpResponse response) =>
        {
            if (!Known(request)) return Results.Unauthorized();
            if (request.Headers.IfNoneMatch.ToString() == etag) return Results.StatusCode(304);
            response.Headers.ETag = etag;
            return Results.Text(catalog, "application/json");
        });

        app.MapPost("/api/v1/invoices", async (HttpRequest request) =>
        {
            if (!Known(request)) return Results.Unauthorized();
            var invoice = (await JsonNode.ParseAsync(request.Body))!.AsObject();
            var id = Text(invoice["external_id"]);
            var items = invoice["items"]!.AsArray();
            var total = items.Sum(i => Round(Amount(i!["unit_price"]) * Amount(i["quantity"])) - Amount(i["discount"]));
            var paid = invoice["payments"]!.AsArray().Sum(p => Amount(p!["amount"]));
            var refund = Text(invoice["transaction_type"]) == "refund";
            var referent = Text(invoice["referent_document_number"]);
            lock (gate)
            {
                if (invoices.TryGetValue(id, out var done)) return Results.Json(new { data = done }, statusCode: 201);
                var errors = new Dictionary<string, string[]>();
                var known = issued.TryGetValue(referent, out var original);
                if (!cashiers.Contains(Text(invoice["cashier_id"])))
                    errors["cashier_id"] = ["Blagajnik nije poznat serveru."];
                if (!refund && paid != total)
                    errors["payments"] = [$"Zbir plaćanja ({Money(paid)}) nije jednak iznosu računa ({Money(total)})."];
                if (refund && !known)
                    errors["referent_document_number"] = ["Referentni račun nije izdat na ovom serveru."];
                else if (refund && total > original.Total - original.Refunded)
                    errors["items"] = [$"Refundacija ({Money(total)}) je veća od preostalog iznosa računa ({Money(original.Total - original.Refunded)})."];
                if (errors.Count > 0) return Results.Json(new { message = "Račun nije ispravan.", errors }, statusCode: 422);

                if (refund) issued[referent] = (original.Total, original.Refunded + total);
                var counter = invoices.Count + 1;
                var number = $"{signer}-{signer}-{counter}";
                issued[number] = (total, 0m);
                var time = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
                var url = $"https://sandbox.suf.purs.gov.rs/v/?vl={Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(number + time)))}";
                var journal = new StringBuilder($"{Text(invoice["invoice_type"]).ToUpperInvariant()} {Text(invoice["transaction_type"]).ToUpperInvariant()}\n");
                foreach (var item in items)
                    journal.Append($"{Text(item!["name"])}  {Text(item["quantity"])} x {Text(item["unit_price"])}\n");
                journal.Append($"Ukupno: {Money(total)}\nBroj računa: {number}\nVreme: {time}\n");
                invoices[id] = new JsonObject
                {
                    ["status"] = "issued",
                    ["invoice_number"] = number,
                    ["invoice_counter"] = $"{counter}/{counter}",
                    ["sdc_date_time"] = time,
                    ["total_amount"] = Money(total),
                    ["verification_url"] = url,
                    ["verification_qr_code"] = Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(url, QRCodeGenerator.ECCLevel.L, 4)),
                    ["journal"] = journal.ToString(),
                };
                return Results.Json(new { data = invoices[id] }, statusCode: 201);
            }
        });

        app.MapGet("/api/v1/invoices/{externalId}", (HttpRequest request, string externalId) =>
        {
            if (!Known(request)) return Results.Unauthorized();
            lock (gate)
                return invoices.TryGetValue(externalId, out var data) ? Results.Json(new { data }) : Results.NotFound();
        });

        app.MapPost("/api/v1/receipts", async (HttpRequest request) =>
        {
            if (!Known(request)) return Results.Unauthorized();
            var upload = await JsonNode.ParseAsync(request.Body);
            var receipt = upload?["receipt"];
            var missing = new[] { "invoice_number", "sdc_date_time", "signed_by", "encrypted_internal_data" }
                .Where(field => Text(receipt?[field]).Length == 0).ToList();
            if (missing.Count > 0)
                return Results.Json(new { message = $"Račun nema potpisane podatke ({string.Join(", ", missing)})." }, statusCode: 422);
            lock (gate)
                return receipts.Add(Text(upload?["attempt"]?["request_id"])) ? Results.StatusCode(201) : Results.Ok();
        });
    }

    private static string Text(JsonNode? node) => node?.GetValue<string>() ?? "";

    private static decimal Amount(JsonNode? node) =>
        node is null ? 0m : decimal.Parse(node.GetValue<string>(), CultureInfo.InvariantCulture);

    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    private static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
}
