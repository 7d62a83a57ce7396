using System.IO.Compression;
using Filee.Core.Conversion;

namespace Filee.Engines.Infrastructure;

enum EngineCopyStatus { NotInstalled, Installed, External }

/// <summary>Where a package's copy comes from. Folder is set for external copies only.</summary>
sealed record EngineCopy(EngineCopyStatus Status, bool Outdated = false, bool FromSystem = false, string? Folder = null);

enum EngineInstallStage { Downloading, Copying, Unpacking }

sealed record EngineInstallProgress(EngineInstallStage Stage, string ComponentId, long BytesDone, long BytesTotal)
{
    public double Fraction => BytesTotal > 0 ? (double)BytesDone / BytesTotal : 0;
}

sealed class EngineBusyException(string message) : Exception(message);

/// <summary>
/// Installs engines into root/&lt;id&gt;/, one folder per package, with the installed version in a
/// file beside the engine. Copies the user keeps elsewhere are only ever looked at.
/// </summary>
sealed class EngineInstaller(HttpClient http, string root, IReadOnlyDictionary<string, string> ownFolders, IReadOnlyDictionary<string, EngineComponent> components)
{
    const string VersionFile = ".filee-version";

    public IReadOnlyDictionary<string, EngineComponent> Components => components;

    public EngineCopy StatusOf(EnginePackage package)
    {
        // A folder the user chose wins over Filee's own copy, which wins over one on PATH.
        if (ownFolders.TryGetValue(package.Id, out var own))
            return new EngineCopy(EngineCopyStatus.External, Folder: own);
        var versionFile = Path.Combine(Folder(package), VersionFile);
        if (File.Exists(versionFile))
        {
            var latest = package.Components.Count > 0 && components.TryGetValue(package.Components[0], out var first) ? first.Version : null;
            return new EngineCopy(EngineCopyStatus.Installed, Outdated: latest != null && latest != File.ReadAllText(versionFile).Trim());
        }
        var executable = package.Executable + (OperatingSystem.IsWindows() ? ".exe" : "");
        var system = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(folder => File.Exists(Path.Combine(folder, executable)));
        return system != null
            ? new EngineCopy(EngineCopyStatus.External, FromSystem: true, Folder: system)
            : new EngineCopy(EngineCopyStatus.NotInstalled);
    }

    public Task InstallAsync(EnginePackage package, IProgress<EngineInstallProgress> progress, CancellationToken cancellationToken)
        => InstallAsync(package, folder => SaveFilesAsync(package, folder, progress, cancellationToken), progress);

    public async Task InstallFromFilesAsync(EnginePackage package, IReadOnlyList<string> paths, IProgress<EngineInstallProgress> progress, CancellationToken cancellationToken)
    {
        // Every file is found before anything is locked or copied, so a missing one changes nothing.
        var sources = package.Components.Select(c => components[c]).Select(component => (component, path: paths
            .Select(path => Directory.Exists(path) ? Path.Combine(path, component.FileName) : path)
            .FirstOrDefault(path => Path.GetFileName(path) == component.FileName && File.Exists(path))
            ?? throw new ConversionRefusedException("EngineFileMissing", component.FileName))).ToList();
        await InstallAsync(package, async folder =>
        {
            var files = new List<string>();
            foreach (var (component, path) in sources)
            {
                await using var source = File.OpenRead(path);
                files.Add(await CopyAsync(source, Path.Combine(folder, component.FileName), EngineInstallStage.Copying, component.Id, source.Length, progress, cancellationToken));
            }
            return files;
        }, progress);
    }

    public async Task<IReadOnlyList<string>> SaveFilesAsync(EnginePackage package, string folder, IProgress<EngineInstallProgress> progress, CancellationToken cancellationToken)
    {
        var files = new List<string>();
        foreach (var component in package.Components.Select(c => components[c]))
            files.Add(await DownloadAsync(component, folder, progress, cancellationToken));
        return files;
    }

    public void Uninstall(EnginePackage package)
    {
        using var _ = Lock(package);
        Directory.Delete(Folder(package), true);
    }

    string Folder(EnginePackage package) => Path.Combine(root, package.Id);

    /// <summary>The files are fetched into a folder of their own, which goes once they are unpacked.</summary>
    async Task InstallAsync(EnginePackage package, Func<string, Task<IReadOnlyList<string>>> fetch, IProgress<EngineInstallProgress> progress)
    {
        using var _ = Lock(package);
        var temporary = Path.Combine(root, package.Id + ".download");
        try { Unpack(package, await fetch(temporary), progress); }
        finally
        {
            if (Directory.Exists(temporary)) Directory.Delete(temporary, true);
        }
    }

    /// <summary>
    /// Two filee processes must not unpack into or delete the same folder at once. The second one
    /// is told so rather than kept waiting.
    /// </summary>
    FileStream Lock(EnginePackage package)
    {
        Directory.CreateDirectory(root);
        try { return new FileStream(Path.Combine(root, package.Id + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException)
        {
            throw new EngineBusyException($"{package.Id} is being installed or removed by another filee; try again when it is done.");
        }
    }

    async Task<string> DownloadAsync(EngineComponent component, string folder, IProgress<EngineInstallProgress> progress, CancellationToken cancellationToken)
    {
        if (http.BaseAddress == null)
            throw new InvalidOperationException("No engine download server is set; set FILEE_ENGINE_SOURCE to its address.");
        using var response = await http.GetAsync(component.FileName, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await CopyAsync(source, Path.Combine(folder, component.FileName), EngineInstallStage.Downloading, component.Id,
            response.Content.Headers.ContentLength ?? component.Size, progress, cancellationToken);
    }

    static async Task<string> CopyAsync(Stream source, string path, EngineInstallStage stage, string componentId, long total, IProgress<EngineInstallProgress> progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        progress.Report(new EngineInstallProgress(stage, componentId, 0, total));
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            done += read;
            progress.Report(new EngineInstallProgress(stage, componentId, done, total));
        }
        return path;
    }

    /// <summary>
    /// The old copy goes before the new one is unpacked, so files a newer version dropped do not
    /// linger. Extraction keeps the zips' file modes, so the engines stay executable.
    /// </summary>
    void Unpack(EnginePackage package, IReadOnlyList<string> files, IProgress<EngineInstallProgress> progress)
    {
        var folder = Folder(package);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        for (var i = 0; i < files.Count; i++)
        {
            progress.Report(new EngineInstallProgress(EngineInstallStage.Unpacking, package.Components[i], 0, 0));
            ZipFile.ExtractToDirectory(files[i], folder, true);
        }
        File.WriteAllText(Path.Combine(folder, VersionFile), components[package.Components[0]].Version);
    }
}
