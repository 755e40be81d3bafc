using System;
using System.Collections.Generic;
using System.Linq;

namespace Melvira.Kasa.Fiscal.Tax;

// Stavka računa za izračun poreza: količina, ukupan iznos i poreske oznake.
public sealed record TaxableLine(decimal Quantity, decimal TotalAmount, IReadOnlyList<string> Labels);

// Porezi izračunati za grupu stopa: po poreskoj oznaci, po kategoriji i ukupno.
public sealed record TaxBreakdown(
    int GroupId,
    IReadOnlyDictionary<string, decimal> ByLabel,
    IReadOnlyDictionary<string, decimal> ByCategory,
    decimal Total);

public static class TaxCalculator
{
    // Broj decimala na koji se zaokružuje porez po poreskoj oznaci.
    public const int SdcScale = 4;

    public static TaxBreakdown Calculate(Pfr.V3.LpfrTaxRateGroup group, IReadOnlyList<TaxableLine> lines)
    {
        // A label found in more than one category maps to the last category listed, because the
        // indexer overwrites earlier entries.
        var known = new Dictionary<string, (Pfr.V3.LpfrTaxCategory Category, decimal Rate)>();
        foreach (var category in group.TaxCategories)
            foreach (var rate in category.TaxRates)
                known[rate.Label] = (category, rate.Rate);

        var byLabel = new Dictionary<string, decimal>();
        var errors = new Invoices.InvoiceErrors();
        // Every line is checked before throwing, so a single error lists the unknown labels of all
        // lines. A line with any unknown label adds no tax.
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var unknown = line.Labels.Where(label => !known.ContainsKey(label)).ToList();
            if (unknown.Count > 0)
            {
                errors.Add($"items.{i}.labels", $"Poreska oznaka {string.Join(", ", unknown)} ne postoji u važećoj grupi stopa (grupa {group.GroupId}).");
                continue;
            }
            foreach (var (label, tax) in ItemTaxes(line, known))
                byLabel[label] = byLabel.GetValueOrDefault(label) + tax;
        }
        errors.ThrowIfAny();

        var byCategory = new Dictionary<string, decimal>();
        foreach (var (label, tax) in byLabel)
        {
            var name = known[label].Category.Name;
            byCategory[name] = byCategory.GetValueOrDefault(name) + tax;
        }
        return new TaxBreakdown(group.GroupId, byLabel, byCategory, byLabel.Values.Sum());
    }

    // Za pojedinu stavku: porez po poreskoj oznaci, zaokružen na SdcScale decimala.
    private static Dictionary<string, decimal> ItemTaxes(TaxableLine line, Dictionary<string, (Pfr.V3.LpfrTaxCategory Category, decimal Rate)> known)
    {
        // Per-unit excises are subtracted from the amount first, so the VAT base excludes them.
        var amount = line.TotalAmount;                                                  // iznos umanjen za trošarine po mjeri
        var vatRates = 0m;                                                              // zbroj stopa poreza na promet
        var otherRates = 0m;                                                            // zbroj ostalih stopa
        var taxes = new Dictionary<string, decimal>();
        foreach (var label in line.Labels)
        {
            var (category, rate) = known[label];
            switch (category.CategoryType)
            {
                case Pfr.V3.LpfrTaxClass.VatRate:                                          // Stopa poreza na promet
                    vatRates += rate;
                    break;
                case Pfr.V3.LpfrTaxClass.AmountSpecificExcises:                            // Trošarina po mjeri
                    taxes[label] = rate * line.Quantity;
                    amount -= taxes[label];
                    break;
                default:
                    otherRates += rate;
                    break;
            }
        }
        // Example: total 120 with one 20% VAT label gives a base of 120*100/120 = 100 and a tax of
        // 20.
        var vatBase = amount * 100 / (100 + vatRates);                                  // osnovica stope poreza na promet
        foreach (var label in line.Labels)
        {
            var (category, rate) = known[label];
            // Rates that are neither VAT nor excise apply to the VAT base, divided by 100 plus
            // their combined rate.
            taxes[label] = category.CategoryType switch
            {
                Pfr.V3.LpfrTaxClass.VatRate => vatBase * rate / 100,                    // Stopa poreza na promet
                Pfr.V3.LpfrTaxClass.AmountSpecificExcises => taxes[label],             // Trošarina po mjeri
                _ => vatBase * rate / (100 + otherRates),
            };
        }
        // Rounding is done per label on each line, so the label, category and grand totals add up
        // already-rounded values.
        return taxes.ToDictionary(pair => pair.Key, pair => decimal.Round(pair.Value, SdcScale, MidpointRounding.AwayFromZero));
    }
}
