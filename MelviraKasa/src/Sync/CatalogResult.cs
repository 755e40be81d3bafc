using Melvira.Kasa.Fiscal;

namespace Melvira.Kasa.Sync;

/// Result of a catalog HTTP cycle against EFR.
public abstract record CatalogResult {
    /// <summary>
    /// Only this outcome carries a catalog; the other three hold no data.
    /// </summary>
    public sealed record Updated(LocalCatalog Catalog) : CatalogResult;
    public sealed record NotModified : CatalogResult;
    public sealed record Revoked : CatalogResult;
    public sealed record Offline : CatalogResult;
}
