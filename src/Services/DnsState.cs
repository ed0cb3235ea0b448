/*
 * Holds DNS snapshot and change-result records; Provider returns the first known provider whose
 * primary or secondary IPv4 equals Primary, else null.
 */
using System.Net.NetworkInformation;
using AldaLor.Core;

namespace AldaLor.Services;

internal sealed record DnsState(DnsLinks Links, string? Primary, bool Automatic)
{
    internal DnsProvider? Provider =>
        DnsService.Providers.FirstOrDefault(provider =>
            provider.PrimaryV4 == Primary || provider.SecondaryV4 == Primary);
}

internal sealed record DnsOutcome(IReadOnlyList<string> Changed, DnsLinks Links)
{
    internal int Count => Changed.Count;
}
