/*
 * Maps the catalog JSON from a sync pull into records, then ToCatalog checks it and converts it
 * into a LocalCatalog. JsonRequired makes deserialization fail when a top-level section is absent.
 * Null fields inside the sections are checked by ToCatalog before anything is built, so a bad
 * payload throws and no partial catalog is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Melvira.Kasa.Sync;

/// Katalog kakav server isporucuje pri sync pull-u: tenant + ovlascena
/// lokacija + proizvodi + blagajnici + pravilo zakljucavanja PIN-a.
internal sealed record CatalogWire(
    [property: JsonRequired] CatalogWire.TenantWire Tenant,
    [property: JsonRequired] CatalogWire.LocationWire Location,
    [property: JsonRequired] IReadOnlyList<CatalogWire.ProductWire> Products,
    [property: JsonRequired] IReadOnlyList<CatalogWire.CashierWire> Cashiers,
    [property: JsonRequired] CatalogWire.PinWire Pin)
{
    /// Proverava i prevodi u lokalni katalog. Los server odgovor (nepoznat
    /// format, namerno losi podaci) ne sme da ostavi kasu u poluzavrsenom stanju:
    /// svaki nedostajuci obavezan podatak je greska formata.
    internal LocalCatalog ToCatalog(string? etag, DateTimeOffset now)
    {
        // Empty product or cashier lists pass, because Any is false on them. For products only
        // Price is checked here, and Pin values must be at least 1, so zero or negative limits are
        // rejected.
        if (Tenant.Id is null || Tenant.Name is null || Tenant.Pib is null
            || Location.Id is null || Location.Name is null
            || Products.Any(p => p.Price is null)
            || Cashiers.Any(c => c.Id is null || c.Name is null || c.PinHash is null)
            || Pin.MaxAttempts < 1 || Pin.LockoutMinutes < 1)
        {
            // Every failure in the check above ends here with the same message, so the caller
            // cannot tell which field was missing.
            throw new InvalidDataException("Server je vratio nepotpune podatke kase.");
        }

        // With AllowDecimalPoint alone, "590.00" gives 590.00m, but a sign, a grouping comma or
        // surrounding spaces make decimal.Parse throw a FormatException rather than
        // InvalidDataException.
        var products = Products.Select(p => new CatalogProduct(
            p.Id, p.Code, p.Name, p.Unit, p.Gtin, p.Category,
            decimal.Parse(p.Price, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture),
            p.Labels, p.Favorite)).ToList();

        // The caller's etag and time are stored with the catalog as given.
        return new LocalCatalog(
            new CatalogTenant(Tenant.Id, Tenant.Name, Tenant.Pib),
            new CatalogLocation(Location.Id, Location.Name, Location.Street, Location.City,
                Location.PostalCode, Location.TaxAuthorityCode),
            products,
            Cashiers.Select(c => new CatalogCashier(c.Id, c.Name, c.Role, c.PinHash)).ToList(),
            new PinPolicy(Pin.MaxAttempts, Pin.LockoutMinutes),
            etag,
            now);
    }

    // Price ostaje tekst ("590.00"): brojevi prolaze kroz decimal.Parse sa
    // eksplicitnom kulturom, nikad double - vrednost je finansijska.
    internal sealed record TenantWire(
        string? Id,
        string? Name,
        string? Pib);

    /// <summary>
    /// Street, City, PostalCode and TaxAuthorityCode may stay null; ToCatalog passes them through
    /// unchecked.
    /// </summary>
    internal sealed record LocationWire(
        string? Id,
        string? Name,
        string? Street,
        string? City,
        [property: JsonPropertyName("postal_code")] string? PostalCode,
        [property: JsonPropertyName("tax_authority_code")] string? TaxAuthorityCode);

    internal sealed record ProductWire(
        string? Id,
        string Code,
        string Name,
        string Unit,
        string? Gtin,
        string? Category,
        string Price,
        IReadOnlyList<string> Labels,
        bool Favorite);

    /// <summary>
    /// PinHash is copied as received; no hashing happens here.
    /// </summary>
    internal sealed record CashierWire(
        string? Id,
        string? Name,
        string? Role,
        [property: JsonPropertyName("pin_hash")] string? PinHash);

    /// <summary>
    /// Both values feed PinPolicy only after ToCatalog has checked that each is at least 1.
    /// </summary>
    internal sealed record PinWire(
        [property: JsonPropertyName("max_attempts")] int MaxAttempts,
        [property: JsonPropertyName("lockout_minutes")] int LockoutMinutes);
}
