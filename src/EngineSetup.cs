using Filee.Core.Conversion;
using Filee.Core.Formats;
using Filee.Core.Presets;
using Filee.Engines.Infrastructure;

namespace Filee.Cli;

/// Finds the helper programs a conversion needs and, on request, downloads the
/// ones that are missing. Everything install-related lives here so the
/// conversion path in Program stays an answer to "can you convert this?".
internal sealed class EngineSetup
{
    private readonly CliHost _host;
    private readonly EngineInstaller _installer;
    private readonly TextWriter _log;

    public EngineSetup(CliHost host, TextWriter log, EngineInstaller? installer = null)
    {
        _host = host;
        _log = log;
        if (installer is null)
        {
            // Redirects are not followed and there is no overall timeout, so a large download is
            // not cut off midway; cancellation comes only from the token.
            var client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false })
            {
                Timeout = Timeout.InfiniteTimeSpan
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("filee-cli/" + Help.Version);
            installer = new EngineInstaller(client, null, null, null);
        }
        _installer = installer;
    }

    public static EnginePackage? Find(string id) =>
        EngineDownloads.Packages.FirstOrDefault(p =>
            string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    // The packages that could serve this exact file -> format -> target
    // conversion and are not there yet. Two bounded steps, because one
    // program alone often cannot finish the job.
    public IReadOnlyList<EnginePackage> Needed(IEnumerable<string> files, Preset preset)
    {
        var needed = new List<EnginePackage>();
        var formatIds = files.Where(f => !IsEmptyFile(f)).Select(FormatRegistry.Detect).OfType<FileFormat>()
            .Select(f => f.Id).Distinct().ToList();
        // Empty or undetectable files add no format, so nothing is requested for them.
        if (formatIds.Count == 0) return needed;
        var missing = EngineDownloads.Packages
            .Where(p => EngineDownloads.CanDownload(p) && !IsAvailable(p)).ToList();

        foreach (var sourceId in formatIds)
        {
            // A target of "*" means keep the source format, so the route checked is the format
            // onto itself.
            var target = preset.TargetFormat == "*" ? sourceId : preset.TargetFormat;
            if (CanConvert(sourceId, target, preset, needed)) continue;

            // Tries each missing package alone first, counting those already chosen for earlier
            // formats, so one package that serves several formats is added once.
            var one = missing.FirstOrDefault(p => !needed.Contains(p)
                && CanConvert(sourceId, target, preset, [..needed, p]));
            if (one is not null) { needed.Add(one); continue; }

            // Some conversions need two helpers at once. Extra packages are
            // advertised only in this private planner.
            foreach (var first in missing.Where(p => !needed.Contains(p)))
            {
                // Falls back to a pair only when no single package works; the first pair found
                // wins, and a format that no pair can serve adds nothing and is left for the
                // conversion path to report.
                var second = missing.FirstOrDefault(p => p != first && !needed.Contains(p)
                    && CanConvert(sourceId, target, preset, [.. needed, first, p]));
                if (second is null) continue;
                needed.AddRange([first, second]);
                break;
            }
        }

        return needed;
    }

    private static bool IsEmptyFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists && info.Length == 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // Leave uncertainty to the conversion path, which reports the real
            // problem; do not pretend the route is unavailable.
            return false;
        }
    }

    private bool CanConvert(string from, string to, Preset preset,
        IReadOnlyList<EnginePackage> extra)
    {
        var extraIds = extra.SelectMany(p => p.ConverterIds).ToList();
        // With no extra packages the planner sees only what is present; otherwise it also assumes
        // the listed converters exist.
        var planner = extraIds.Count == 0
            ? _host.Catalog.CreatePlanner()
            : _host.Catalog.CreatePlanner(extraIds);

        // Merging into one PDF checks only the route to PDF; a source that already is PDF takes
        // the ordinary check below.
        if (preset.Pdf.MergeIntoSingle && to == "pdf"
            && FormatRegistry.FindById(from)?.Id != "pdf")
            // Preprocessing produces a PDF first; that must be reachable.
            return planner.CanConvert(from, "pdf", false, false, false);
        // The target's own preset knobs decide whether a frame set or a motion
        // photo is reachable.
        var wantsFrames = preset.SavesFramesOf(from);
        var wantsMotion = preset.ExtractsMotionOf(from);
        var wantsLivePhoto = preset.MakesLivePhotoOf(from);
        return planner.CanConvert(from, to, wantsFrames, wantsMotion, wantsLivePhoto);
    }

    /// Every converter this package provides, present and able to run here.
    public bool IsAvailable(EnginePackage package) =>
        package.ConverterIds.All(id =>
            _host.Catalog.All.Any(c => c.Id == id && _host.Catalog.StatusOf(c).IsAvailable));

    /// Downloads the given packages into place. A package that fails, cannot
    /// run here or needs an answer aborts the batch with a message; it never
    /// half-converts.
    public async Task<bool> InstallAsync(IEnumerable<EnginePackage> packages, bool quiet,
        CancellationToken cancellationToken, bool explicitRequest = false)
    {
        // Two filee-cli invocations in separate terminals must not fetch and
        // unpack the same package into the same folder at once: they tore it
        // and failed. One installs at a time; both end up with the package.
        using var gate = await InstallLock.AcquireAsync(
            Path.Combine(EngineEnvironment.DownloadRoot, ".install.lock"), _log, quiet, cancellationToken);

        foreach (var package in packages)
        {
            // We may have just finished waiting; another invocation could have
            // installed this package while we held at the gate.
            _host.Catalog.Refresh();
            // Forgetting system copies makes the following availability checks look again instead
            // of reusing an earlier answer.
            EngineEnvironment.ForgetSystemCopies();
            var ours = _installer.IsInstalled(package) && _installer.IsUpToDate(package);
            // An explicit request installs filee's own copy unless it already has an up-to-date
            // one, even when a system copy would serve; an implicit one is satisfied by any
            // runnable copy.
            if (explicitRequest ? ours : IsAvailable(package))
            {
                if (!quiet)
                    _log.WriteLine($"filee: {package.Id} is already available ({(ours ? "installed by filee" : "found on this computer")}).");
                continue;
            }
            if (!EngineDownloads.CanDownload(package))
            {
                _log.WriteLine("filee: " + EngineDownloads.UnavailableReason(package));
                return false;
            }
            if (!quiet)
                _log.WriteLine($"filee: installing {package.Id} ({FormatBytes(EngineDownloads.DownloadSize(package))} download, {FormatBytes(package.InstalledSize)} on disk) into {EngineEnvironment.DownloadRoot}");
            try
            {
                var progress = new ProgressLine(_log, quiet);
                await _installer.InstallAsync(package, progress, cancellationToken);
                progress.Finish();
            }
            catch (OperationCanceledException)
            {
                _log.WriteLine($"filee: installing {package.Id} was cancelled.");
                return false;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException
                or InvalidDataException or InvalidOperationException
                or PlatformNotSupportedException or NotSupportedException
                or UnauthorizedAccessException)
            {
                // Network failures, disk errors and a damaged archive are the
                // user's problem to fix, not a crash.
                _log.WriteLine($"filee: could not install {package.Id}: {ex.Message}");
                return false;
            }
            // Refreshing before the check lets the catalogue see the files just unpacked; without
            // it IsAvailable would still report the package missing.
            _host.Catalog.Refresh();
            // A component that downloads but does not start here is not
            // installed; say so instead of succeeding and failing later.
            EngineEnvironment.ForgetSystemCopies();
            if (!IsAvailable(package))
            {
                _log.WriteLine($"filee: {package.Id} was installed but does not start on this computer.");
                return false;
            }
            if (!quiet)
                _log.WriteLine($"filee: {package.Id} is installed.");
        }
        return true;
    }

    public bool Remove(EnginePackage package)
    {
        // Returns false when filee did not install the package, so a copy found on the computer is
        // never removed.
        if (!_installer.IsInstalled(package)) return false;
        _installer.Uninstall(package);
        _host.Catalog.Refresh();
        return true;
    }

    public void List(TextWriter output)
    {
        output.WriteLine($"{"ENGINE",-12} {"STATUS",-26} {"DOWNLOAD",-10} USED FOR");
        foreach (var package in EngineDownloads.Packages)
            output.WriteLine(
                $"{package.Id,-12} {Status(package),-26} " +
                $"{(EngineDownloads.CanDownload(package) ? FormatBytes(EngineDownloads.DownloadSize(package)) : "-"),-10} " +
                $"{Purpose(package.Id)}");
        output.WriteLine();
        output.WriteLine("Installed into " + EngineEnvironment.DownloadRoot
            + ". A conversion that needs one installs it by itself (--no-install to stop that).");
        output.WriteLine("rhwp and 7-Zip are part of filee-cli and need no download.");
    }

    private string Status(EnginePackage package)
    {
        // A package filee installed counts as installed only if it also starts here; otherwise it
        // falls through to the other statuses.
        if (_installer.IsInstalled(package) && IsAvailable(package))
            return _installer.IsUpToDate(package) ? "installed" : "installed (older version)";
        if (IsAvailable(package)) return "found on this computer";
        return EngineDownloads.CanDownload(package) ? "not installed" : "not available here";
    }

    /// <summary>
    /// Unknown ids get an empty purpose, leaving the column blank.
    /// </summary>
    internal static string Purpose(string id) => id switch
    {
        "libreoffice" => "DOC, PPT, RTF, OpenDocument and other older or rare office formats",
        "pandoc" => "Markdown, LaTeX, Org, AsciiDoc and other markup; Markdown to slides",
        "ghostscript" => "EPS and PostScript",
        "ffmpeg" => "video and audio",
        "calibre" => "Kindle (MOBI, AZW3) and rare e-book formats",
        _ => ""
    };

    // Decimal megabytes and gigabytes, matching how the sizes in the catalogue
    // were stated.
    internal static string FormatBytes(long bytes) =>
        bytes < 1000L * 1000 * 1000 ? $"{Math.Max(1, bytes / 1000 / 1000)} MB" : $"{bytes / 1e9:0.0} GB";

    /// A single progress line, redrawn in place on a terminal and written out
    /// in full when output is being collected instead.
    private sealed class ProgressLine : IProgress<EngineInstallProgress>
    {
        private readonly TextWriter _log;
        private readonly bool _quiet;
        private int _lastPercent;
        private string _lastStage;
        private readonly bool _terminal;
        private DateTime _lastWrite;

        public ProgressLine(TextWriter log, bool quiet)
        {
            _log = log;
            _quiet = quiet;
            // Starting at -1 makes the first report always differ from the last one, so it is
            // drawn.
            _lastPercent = -1;
            _lastStage = "";
            _terminal = !Console.IsErrorRedirected;
            _lastWrite = DateTime.MinValue;
        }

        public void Report(EngineInstallProgress value)
        {
            if (_quiet) return;
            // The cast truncates, so 0.999 shows as 99%.
            var percent = (int)(value.Fraction * 100);
            var stage = value.Stage == EngineInstallStage.Downloading
                ? "downloading" : "unpacking";
            if (_terminal)
            {
                // A redraw every few tens of kilobytes flickers and does not
                // give any information the next one would not replace; a
                // twelve-hundred-megabyte package would also spend real time
                // drawing. Ten writes a second in place is plenty.
                if ((percent == _lastPercent && stage == _lastStage)
                    || ((DateTime.UtcNow - _lastWrite).TotalMilliseconds < 100
                        && stage == _lastStage)) return;
                // The carriage return and trailing spaces overwrite the previous line in place,
                // clearing leftovers from a longer earlier line.
                _log.Write($"\r  {stage} {value.ComponentId} {percent,3}%  {FormatBytes(value.BytesDone)} / {FormatBytes(value.BytesTotal)}   ");
            }
            else if (stage != _lastStage || percent / 10 != _lastPercent / 10)
                _log.WriteLine($"  {stage} {value.ComponentId} {percent}%");
            else return;
            _lastPercent = percent;
            _lastStage = stage;
            _lastWrite = DateTime.UtcNow;
        }

        public void Finish()
        {
            // Ends the in-place line with a newline, only if something was drawn on a terminal, so
            // the next message starts on its own line.
            if (!_quiet && _terminal && _lastPercent >= 0) _log.WriteLine();
        }
    }
}

/// A lock on one file, shared by every filee-cli on this computer. One process
/// installs at a time; the rest wait for it to finish.
internal sealed class InstallLock : IDisposable
{
    private readonly FileStream _file;

    private InstallLock(FileStream file)
    {
        _file = file;
    }

    public static async Task<InstallLock> AcquireAsync(string path, TextWriter log, bool quiet, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var told = false;
        while (true)
        {
            try
            {
                // FileShare.None is the lock itself: a second process opening the same file gets
                // an IOException until the holder disposes the stream. The file is never read or
                // written, so an empty or leftover lock file is harmless.
                return new InstallLock(new FileStream(path, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None));
            }
            catch (IOException)
            {
                // The waiting message is printed at most once per acquisition, however long the
                // wait.
                if (!told && !quiet) log.WriteLine("filee: another filee-cli is installing an engine; waiting for it.");
                told = true;
                // Polls every half second until the holder exits or the token is cancelled;
                // cancellation throws out of the wait instead of returning a lock.
                await Task.Delay(500, cancellationToken);
            }
        }
    }

    public void Dispose() => _file.Dispose();
}
