using Melvira.Kasa.Fiscal;

namespace Melvira.Kasa.Sync;

/// Local PIN policy: after MaxAttempts consecutive wrong PINs the clerk is
/// locked out for LockoutMinutes minutes.
public sealed record PinPolicy(
    int MaxAttempts,
    int LockoutMinutes);
