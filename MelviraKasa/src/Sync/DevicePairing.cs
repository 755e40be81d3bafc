namespace Melvira.Kasa.Sync;

/// <summary>What the server hands back when the till pairs: the device and its token.</summary>
public sealed record DevicePairing(string DeviceId, string Token);
