using System.Runtime.InteropServices;

namespace Filee.Engines.Infrastructure;

/// <summary>An engine as the user sees it: the converters it serves and the downloads it is made of.</summary>
sealed record EnginePackage(string Id, IReadOnlyList<string> ConverterIds, long InstalledSize, IReadOnlyList<string> Components, string Executable);

/// <summary>One download of a package. Size is the download's size, used when the server sends no length.</summary>
sealed record EngineComponent(string Id, string Version, long Size)
{
    public string FileName => $"{Id}-{Version}-{EngineDownloads.RuntimeIdentifier}.zip";
}

/// <summary>The catalogue of engines that Filee can download, and what is built for this platform.</summary>
static class EngineDownloads
{
    public static string RuntimeIdentifier { get; } =
        (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux") + "-" +
        RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    // Sizes are decimal, the way the catalogue states them.
    public static IReadOnlyList<EnginePackage> Packages { get; } =
    [
        new("libreoffice", ["libreoffice"], 1_300_000_000, ["libreoffice"], "soffice"),
        new("pandoc", ["pandoc"], 200_000_000, ["pandoc"], "pandoc"),
        new("ghostscript", ["ghostscript"], 100_000_000, ["ghostscript"], "gs"),
        new("ffmpeg", ["ffmpeg"], 200_000_000, ["ffmpeg"], "ffmpeg"),
        new("calibre", ["calibre"], 500_000_000, [], "ebook-convert"),
    ];

    static readonly string[] Platforms = ["win-x64", "linux-x64", "linux-arm64", "osx-arm64"];

    /// <summary>Every component is built for the same platforms, so another platform gets none.</summary>
    public static IReadOnlyDictionary<string, EngineComponent> Components { get; } =
        (Platforms.Contains(RuntimeIdentifier)
            ? new EngineComponent[]
            {
                new("libreoffice", "24.8.4", 350_000_000),
                new("pandoc", "3.6.4", 35_000_000),
                new("ghostscript", "10.04.0", 40_000_000),
                new("ffmpeg", "7.1", 80_000_000),
            }
            : []).ToDictionary(c => c.Id);

    /// <summary>
    /// Only a package that Filee never offers has a reason of its own; a package that is merely
    /// not built for this platform gets the caller's wording.
    /// </summary>
    public static string? UnavailableReason(EnginePackage package)
        => package.Components.Count == 0
            ? $"{package.Id} is not offered as a Filee download; a copy installed on this computer is used instead."
            : null;
}
