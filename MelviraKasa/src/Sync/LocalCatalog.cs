namespace Melvira.Kasa.Sync;

/// <summary>
/// The slice of server state the terminal keeps for offline sales: the
/// tenant, a single location, its catalog, its cashier roster and the PIN
/// policy, together with the ETag and time of the fetch.
/// </summary>
public sealed record LocalCatalog(
    CatalogTenant             Tenant,
    CatalogLocation           Location,
    IReadOnlyList<CatalogProduct> Products,
    IReadOnlyList<CatalogCashier> Cashiers,
    PinPolicy                 Pin,
    string?                   ETag,
    DateTimeOffset            FetchedAt);

public sealed record CatalogTenant(string Id, string Name, string Pib);

public sealed record CatalogLocation(
    string Id, string Name, string Street, string City, string PostalCode, string TaxAuthorityCode);

/// <summary>
/// A purchasable item.
/// </summary>
public sealed record CatalogProduct(
    string Id, string Code, string Name, string Unit, string? Gtin, string? Category,
    decimal Price, IReadOnlyList<string> Labels, bool Favorite);

/// <summary>
/// PinHash is the BCrypt hash that CashierLogin.Identify verifies. If BCrypt cannot parse it, this
/// cashier can never sign in, but the other cashiers still can.
/// </summary>
public sealed record CatalogCashier(string Id, string Name, string Role, string PinHash);
