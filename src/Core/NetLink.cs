namespace AldaLor.Core;

/// <summary>
/// One network interface as Windows' interface table reports it: index, alias and description,
/// the IANA interface type, the physical medium, whether it is a hardware or filter interface,
/// and whether it is up.
/// </summary>
internal sealed record NetLink(
    int Index,
    string Name,
    string Description,
    int IfType,
    int PhysicalMedium,
    bool Hardware,
    bool Filter,
    bool Up);
