namespace AldaLor.Services;

/// <summary>What an adapter is to a DNS change: not a connection, the real one, a VPN, or virtual.</summary>
internal enum LinkKind { None, Real, Vpn, Virtual }
