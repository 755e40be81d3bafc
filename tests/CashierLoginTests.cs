/*
 * Checks that CashierLogin finds a cashier in a LocalCatalog by checking a PIN against each
 * cashier's BCrypt hash, giving null when nothing matches.
 */
using Melvira.Kasa.Sync;

namespace Melvira.Kasa.Tests;

public class CashierLoginTests
{
    [Fact]
    public void IdentifiesByPinSkippingUnparseableHashes()
    {
        // Work factor 4 keeps hashing fast. c0 comes first and its hash cannot be parsed, so
        // Identify must get past it without failing before it reaches c1.
        var catalog = new LocalCatalog(new("t1", "Radnja", "100000008"), new("l1", "Kasa 1", "Ulica 1", "Beograd", "11000", "70100"),
            [],
            [
                new("c0", "Pokvaren", "cashier", "nije-bcrypt"),
                new("c1", "Ana", "owner", BCrypt.Net.BCrypt.HashPassword("1234", 4)),
                new("c2", "Marko", "cashier", BCrypt.Net.BCrypt.HashPassword("98765", 4)),
            ],
            new PinPolicy(3, 5), null, DateTimeOffset.UnixEpoch);
        var login = new CashierLogin(catalog);

        Assert.Equal("c1", login.Identify("1234")?.Id);
        Assert.Equal("c2", login.Identify("98765")?.Id);
        Assert.Null(login.Identify("1111"));
        // A short PIN and a PIN with a letter also give null, the same as a wrong PIN.
        Assert.Null(login.Identify("12"));
        Assert.Null(login.Identify("12a4"));
    }
}
