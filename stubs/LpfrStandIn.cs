// Stand-in for the tax authority's sandbox L-PFR (a fiscal device), for development and tests only.
// It serves the V3 paths that LpfrClient calls under any one-segment prefix (/{name}/api/v3/...),
// each prefix a device of its own with its state in memory, and signs with no real security
// element. The card's uid and PIN come from the settings Lpfr:Uid and Lpfr:Pin.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QRCoder;

namespace Melvira.Kasa.Stubs;

public static class LpfrStandIn
{
    private const int MaxWrongPins = 3;

    // The rate group in force: VAT labels (categoryType 0) and a per-quantity excise (categoryType 2).
    private static readonly (string Category, int Type, string Label, decimal Rate)[] Rates =
    [
        ("ECAL", 0, "Ђ", 20m), ("ECAL", 0, "Е", 10m), ("N-TAX", 0, "А", 0m), ("PBL", 2, "П", 5m),
    ];

    private sealed class Device
    {
        public bool PinRequired = true;
        public int WrongPins;
        public int Counter;
        public readonly Dictionary<string, JsonObject> ByRequest = new();
        public readonly HashSet<string> Signed = new();
    }

    public static void Map(WebApplication app)
    {
        var uid = app.Configuration["Lpfr:Uid"] ?? throw new InvalidOperationException("Lpfr:Uid is not set.");
        var pin = app.Configuration["Lpfr:Pin"] ?? throw new InvalidOperationException("Lpfr:Pin is not set.");
        var devices = new ConcurrentDictionary<string, Device>();
        Device Of(string name) => devices.GetOrAdd(name, _ => new Device());
        var api = app.MapGroup("/{name}/api/v3");

        api.MapGet("/attention", () => Results.Ok());

        // The rate group and its rates are fixed here, while a real L-PFR reports the group the
        // tax system has in force.
        api.MapGet("/status", (string name) =>
        {
            var device = Of(name);
            lock (device)
                return Results.Ok(new
                {
                    isPinRequired = device.PinRequired,
                    gsc = new[] { device.WrongPins >= MaxWrongPins ? "2110" : device.PinRequired ? "1500" : "0000" },
                    uid,
                    currentTaxRates = new
                    {
                        groupId = 6,
                        taxCategories = Rates.GroupBy(r => (r.Category, r.Type)).Select(g => new
                        {
                            name = g.Key.Category,
                            categoryType = g.Key.Type,
                            taxRates = g.Select(r => new { label = r.Label, rate = r.Rate }),
                        }),
                    },
                });
        });

        api.MapPost("/pin", async (string name, HttpRequest request) =>
        {
            var typed = await JsonSerializer.DeserializeAsync<string>(request.Body);
            var device = Of(name);
            lock (device)
            {
                if (device.WrongPins >= MaxWrongPins) return Results.Json("2110");
                if (typed != pin) return Results.Json(++device.WrongPins >= MaxWrongPins ? "2110" : "2100");
                device.WrongPins = 0;
                device.PinRequired = false;
                return Results.Json("0100");
            }
        });

        api.MapPost("/invoices", async (string name, HttpRequest request) =>
        {
            var requestId = request.Headers["RequestId"].ToString();
            var invoice = await JsonNode.ParseAsync(request.Body) as JsonObject;
            var device = Of(name);
            lock (device)
            {
                if (device.ByRequest.TryGetValue(requestId, out var done)) return Results.Json(done);
                var errors = Check(invoice, device);
                if (errors.Count > 0) return Results.BadRequest(new { message = "Račun nije ispravan.", errors });
                var signed = Sign(invoice!, device, uid);
                if (requestId.Length > 0) device.ByRequest[requestId] = signed;
                return Results.Json(signed);
            }
        });

        api.MapGet("/invoices/request/{requestId}", (string name, string requestId) =>
        {
            var device = Of(name);
            lock (device)
                return device.ByRequest.TryGetValue(requestId, out var signed) ? Results.Json(signed) : Results.NotFound();
        });
    }

    private static List<string> Check(JsonObject? invoice, Device device)
    {
        var errors = new List<string>();
        if (invoice?["items"] is not JsonArray { Count: > 0 } items)
            return ["Račun nema stavki."];
        foreach (var item in items)
        {
            var labels = item!["labels"]!.AsArray().Select(l => l!.GetValue<string>()).ToList();
            if (labels.Count == 0 || labels.Any(l => Rates.All(r => r.Label != l)))
                errors.Add($"Stavka {item["name"]}: nepoznata poreska oznaka.");
            if (Round(Number(item["quantity"]) * Number(item["unitPrice"])) != Number(item["totalAmount"]))
                errors.Add($"Stavka {item["name"]}: totalAmount nije količina × cena.");
        }
        var type = (int)Number(invoice["invoiceType"]);
        var paid = invoice["payment"]?.AsArray().Sum(p => Number(p!["amount"])) ?? 0m;
        if (type != 1 && paid < items.Sum(i => Number(i!["totalAmount"])))
            errors.Add("Plaćanja ne pokrivaju iznos računa.");
        if ((type == 2 || (int)Number(invoice["transactionType"]) == 1)
            && !device.Signed.Contains(invoice["referentDocumentNumber"]?.GetValue<string>() ?? ""))
            errors.Add("Referentni dokument nije račun ovog L-PFR-a.");
        return errors;
    }

    private static JsonObject Sign(JsonObject invoice, Device device, string uid)
    {
        var counter = ++device.Counter;
        var number = $"{uid}-{uid}-{counter}";
        var time = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
        var items = invoice["items"]!.AsArray();
        var total = items.Sum(i => Number(i!["totalAmount"]));
        var url = "https://sandbox.suf.purs.gov.rs/v/?vl=" + Uri.EscapeDataString(
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{number}|{time}|{total.ToString(CultureInfo.InvariantCulture)}")));
        device.Signed.Add(number);
        return new JsonObject
        {
            ["invoiceNumber"] = number,
            ["sdcDateTime"] = time,
            ["invoiceCounter"] = $"{counter}/{counter}",
            ["signedBy"] = uid,
            ["encryptedInternalData"] = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(invoice.ToJsonString() + number))),
            ["totalAmount"] = total,
            ["verificationUrl"] = url,
            ["verificationQRCode"] = Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(url, QRCodeGenerator.ECCLevel.L, 4)),
            ["journal"] = Journal(invoice, items, total, number, time, counter),
        };
    }

    // The receipt's text: its items, the tax per label and the total.
    private static string Journal(JsonObject invoice, JsonArray items, decimal total, string number, string time, int counter)
    {
        var type = (int)Number(invoice["invoiceType"]);
        var text = new StringBuilder();
        text.AppendLine($"===== {(new[] { "PROMET", "PREDRAČUN", "KOPIJA", "OBUKA", "AVANS" })[type]} "
            + $"{((int)Number(invoice["transactionType"]) == 0 ? "PRODAJA" : "REFUNDACIJA")} =====");
        var taxes = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            var amount = Number(item!["totalAmount"]);
            var quantity = Number(item["quantity"]);
            var labels = item["labels"]!.AsArray().Select(l => l!.GetValue<string>()).ToList();
            text.AppendLine($"{item["name"]} ({string.Join(",", labels)})");
            text.AppendLine($"  {Number(item["unitPrice"]):0.00} x {quantity} = {amount:0.00}");
            var rates = labels.Select(l => Rates.First(r => r.Label == l)).ToList();
            var excise = rates.Where(r => r.Type == 2).ToList();
            var vat = rates.Where(r => r.Type != 2).ToList();
            var baseAmount = amount - excise.Sum(r => r.Rate * quantity);
            foreach (var rate in excise)
                taxes[rate.Label] = taxes.GetValueOrDefault(rate.Label) + rate.Rate * quantity;
            foreach (var rate in vat)
                taxes[rate.Label] = taxes.GetValueOrDefault(rate.Label) + baseAmount * rate.Rate / (100 + vat.Sum(r => r.Rate));
        }
        text.AppendLine($"Ukupan iznos: {total:0.00}");
        foreach (var payment in invoice["payment"]?.AsArray() ?? [])
            text.AppendLine($"Plaćanje {payment!["paymentType"]}: {Number(payment["amount"]):0.00}");
        foreach (var (label, tax) in taxes)
            text.AppendLine($"Porez {label}: {Round(tax):0.00}");
        text.AppendLine($"Ukupan iznos poreza: {Round(taxes.Values.Sum()):0.00}");
        text.AppendLine($"PFR vreme: {time}");
        text.AppendLine($"PFR broj računa: {number}");
        text.AppendLine($"Brojač računa: {counter}");
        return text.Append("===== KRAJ FISKALNOG RAČUNA =====").ToString();
    }

    private static decimal Number(JsonNode? node) => node?.GetValue<decimal>() ?? 0m;

    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
