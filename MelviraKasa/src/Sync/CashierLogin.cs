using BCrypt.Net;

namespace Melvira.Kasa.Sync;

/// <summary>
/// Offline PIN login against the cashier roster held in
/// <see cref="LocalCatalog.Cashiers"/>. Each catalog row carries a BCrypt hash
/// of the cashier's PIN. First match wins.
/// </summary>
public sealed class CashierLogin
{
    private LocalCatalog catalog;
    public CashierLogin(LocalCatalog catalog) { this.catalog = catalog; }

    public CatalogCashier? Identify(string pin)
    {
        // Only 3 to 8 ASCII digits reach BCrypt; "12" or "12a4" returns null at once.
        if (pin.Length < 3 || pin.Length > 8 || pin.Any(static c => !char.IsAsciiDigit(c))) return null;

        return catalog.Cashiers.FirstOrDefault(c =>
        {
            // An unparseable stored hash counts as no match, so the scan moves on to the next
            // cashier.
            try { return BCrypt.Net.BCrypt.Verify(pin, c.PinHash); }
            catch (SaltParseException) { return false; }
        });
    }
}
