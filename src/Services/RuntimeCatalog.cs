namespace AldaLor.Services;

/// <summary>
/// The shared runtimes games and programs expect Windows to have, installed through winget like
/// the apps; the Drivers tab offers them one by one or all at once.
/// </summary>
internal static class RuntimeCatalog
{
    internal static IReadOnlyList<AppEntry> All { get; } = new[]
    {
        new AppEntry("Visual C++ 2015-2022 (x64)", new Text("What most games and programs are built against.", "A base de quase todos os jogos e programas."), "Microsoft.VCRedist.2015+.x64", "https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist", AppCategory.Utilities),
        new AppEntry("Visual C++ 2015-2022 (x86)", new Text("The same, for 32-bit games and launchers.", "O mesmo, para jogos e launchers de 32 bits."), "Microsoft.VCRedist.2015+.x86", "https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist", AppCategory.Utilities),
        new AppEntry("DirectX End-User Runtime", new Text("The older DirectX parts many games still ask for.", "As partes antigas do DirectX que muitos jogos ainda pedem."), "Microsoft.DirectX", "https://www.microsoft.com/download/details.aspx?id=35", AppCategory.Utilities),
        new AppEntry(".NET Desktop Runtime 8", new Text("Runs programs written in .NET.", "Roda programas feitos em .NET."), "Microsoft.DotNet.DesktopRuntime.8", "https://dotnet.microsoft.com/download/dotnet/8.0", AppCategory.Utilities),
        new AppEntry("XNA Framework 4.0", new Text("Needed by older indie games.", "Necessário para jogos indie mais antigos."), "Microsoft.XNARedist", "https://www.microsoft.com/download/details.aspx?id=20914", AppCategory.Utilities),
    };
}
