/*
 * Implements the engines subcommand: with no arguments it lists every known engine package and its
 * local status, and otherwise it treats the first input as a verb (install, download or remove)
 * and the second as a package id. Each verb returns a Result record, which Report turns into
 * either JSON or a line of text. The exit code is derived from that record's State. Install and
 * download stream progress through InstallProgress, whose Finish must run before Report so that a
 * live progress line is closed before the result is printed.
 */
using System.Text;
using System.Text.Json;
using Filee.Engines.Infrastructure;

namespace Filee.Cli;

static class EnginesCommand
{
    public static async Task<int> RunAsync(CliOptions options, CliHost host, TextWriter output, TextWriter errors, CancellationToken cancellationToken)
    {
        // An empty input list means listing. Otherwise the package is looked up by id, ignoring
        // case. An unknown id returns exit code 2 before any verb is examined.
        if (options.Inputs.Count == 0) return List(options, host.Engines, output);
        var id = options.Inputs[1];
        var package = EngineDownloads.Packages.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
        if (package == null)
        {
            errors.WriteLine($"filee: unknown engine '{id}'. Run 'filee engines' for the list.");
            return 2;
        }
        // Any verb other than install or download falls through to Remove.
        var result = options.Inputs[0].ToLowerInvariant() switch
        {
            "install" => await InstallAsync(package, options, host, errors, cancellationToken),
            "download" => await DownloadAsync(package, options, host, errors, cancellationToken),
            _ => Remove(package, host.Engines),
        };
        Report(result, options, output, errors);
        // Skipped, installed, saved and removed all count as success and return 0. Only failed or
        // cancelled returns 1.
        return result.State is "failed" or "cancelled" ? 1 : 0;
    }

    /// <summary>
    /// In JSON mode the message is emitted only as "reason" for skipped results or as "error" for
    /// failed or cancelled ones, so success messages do not appear in the JSON. In text mode,
    /// failures go to the error writer even when quiet, while other messages are suppressed by
    /// Quiet.
    /// </summary>
    static void Report(Result result, CliOptions options, TextWriter output, TextWriter errors)
    {
        var failed = result.State is "failed" or "cancelled";
        if (options.Json)
        {
            Cli.WriteJsonDocument(output, json =>
            {
                json.WriteStartObject();
                json.WriteString("id", result.Id);
                json.WriteString("state", result.State);
                if (result.Version != null) json.WriteString("version", result.Version);
                if (result.Files != null) Cli.WriteStrings(json, "files", result.Files);
                if (result.State == "skipped") json.WriteString("reason", result.Message);
                if (failed) json.WriteString("error", result.Message);
                if (failed && result.ErrorKey != null) json.WriteString("errorKey", result.ErrorKey);
                json.WriteEndObject();
            });
        }
        else if (failed)
            errors.WriteLine("filee: " + result.Message);
        else if (!options.Quiet)
            output.WriteLine(result.Message);
    }

    /// <summary>
    /// Looks up each package's status once, then either emits a JSON document or a padded text
    /// table followed by usage hints. It always returns 0.
    /// </summary>
    static int List(CliOptions options, EngineInstaller engines, TextWriter output)
    {
        var rows = EngineDownloads.Packages.Select(p => (package: p, copy: engines.StatusOf(p))).ToList();
        if (options.Json)
        {
            Cli.WriteJsonDocument(output, json =>
            {
                json.WriteStartObject();
                json.WriteString("platform", EngineDownloads.RuntimeIdentifier);
                json.WriteStartArray("engines");
                foreach (var (package, copy) in rows) WriteEngine(json, engines, package, copy);
                json.WriteEndArray();
                json.WriteEndObject();
            });
            return 0;
        }
        // The header row is part of the table, so the column widths computed below are at least as
        // wide as "ID", "STATUS" and "VERSION".
        var table = new List<(string Id, string Status, string Version, string Size)> { ("ID", "STATUS", "VERSION", "SIZE") };
        foreach (var (package, copy) in rows)
        {
            var downloadable = CanDownload(engines, package);
            var status = copy.Status switch
            {
                EngineCopyStatus.Installed => copy.Outdated ? "update available" : "installed",
                EngineCopyStatus.External => copy.FromSystem ? "system copy" : "own copy",
                _ => "not installed",
            };
            // External copies show their folder in the size column instead of a size. Packages
            // that are not installed show either the download and on-disk sizes or the reason they
            // cannot be downloaded.
            var size = copy.Status switch
            {
                EngineCopyStatus.Installed => Bytes(package.InstalledSize) + " on disk",
                EngineCopyStatus.External => copy.Folder!,
                _ => downloadable ? Bytes(DownloadSize(engines, package)) + " download, " + Bytes(package.InstalledSize) + " on disk" : UnavailableReason(package),
            };
            // The version column is left empty for external copies and for packages without a
            // download, because the version comes from the download components.
            var version = downloadable && copy.Status != EngineCopyStatus.External ? Version(engines, package) : "";
            table.Add((package.Id, status, version, size));
        }
        // The last column (size) is not padded because nothing follows it.
        var idWidth = table.Max(row => row.Id.Length);
        var statusWidth = table.Max(row => row.Status.Length);
        var versionWidth = table.Max(row => row.Version.Length);
        foreach (var (id, status, version, size) in table)
            output.WriteLine($"{id.PadRight(idWidth)}  {status.PadRight(statusWidth)}  {version.PadRight(versionWidth)}  {size}");
        output.WriteLine();
        output.WriteLine("Install one with: filee engines install <id>");
        output.WriteLine("Without internet: 'filee engines download <id> -o <folder>' on another computer, then 'filee engines install <id> --from <folder>' here.");
        return 0;
    }

    static void WriteEngine(Utf8JsonWriter json, EngineInstaller engines, EnginePackage package, EngineCopy copy)
    {
        var downloadable = CanDownload(engines, package);
        json.WriteStartObject();
        json.WriteString("id", package.Id);
        // The status is the lowercased enum name, for example "installed" or "external".
        json.WriteString("status", copy.Status.ToString().ToLowerInvariant());
        if (copy.Status == EngineCopyStatus.Installed) json.WriteBoolean("outdated", copy.Outdated);
        if (copy.Status == EngineCopyStatus.External)
        {
            json.WriteBoolean("fromSystem", copy.FromSystem);
            json.WriteString("folder", copy.Folder!);
        }
        if (downloadable) json.WriteString("version", Version(engines, package));
        json.WriteBoolean("downloadable", downloadable);
        if (downloadable)
        {
            json.WriteNumber("downloadSize", DownloadSize(engines, package));
            json.WriteNumber("installedSize", package.InstalledSize);
        }
        else json.WriteString("unavailableReason", UnavailableReason(package));
        Cli.WriteStrings(json, "converters", package.ConverterIds);
        json.WriteEndObject();
    }

    /// <summary>
    /// The checks run in order. An installed, up-to-date copy is skipped. A user-chosen external
    /// copy is always skipped. A copy found on the system is skipped only when no download exists;
    /// otherwise it is replaced by a Filee install. Only after these checks does an undownloadable
    /// package fail.
    /// </summary>
    static async Task<Result> InstallAsync(EnginePackage package, CliOptions options, CliHost host, TextWriter errors, CancellationToken cancellationToken)
    {
        var engines = host.Engines;
        var copy = engines.StatusOf(package);
        var downloadable = CanDownload(engines, package);
        var version = downloadable ? Version(engines, package) : null;
        if (copy.Status == EngineCopyStatus.Installed && !copy.Outdated)
            return new Result(package.Id, "skipped", $"{package.Id} {version} is already installed.", Version: version);
        if (copy.Status == EngineCopyStatus.External && !copy.FromSystem)
            return new Result(package.Id, "skipped", $"{package.Id} uses your own copy at {copy.Folder} (Settings → Engines).");
        if (copy.Status == EngineCopyStatus.External && !downloadable)
            return new Result(package.Id, "skipped", $"{package.Id} uses the copy found at {copy.Folder}.");
        if (!downloadable)
            return new Result(package.Id, "failed", UnavailableReason(package));
        // Quiet passes a null writer, which silences progress entirely. Live, carriage-return
        // output is used only when writing to the real, unredirected console error stream.
        var progress = new InstallProgress(package.Id, version, options.Quiet ? null : errors, options.Json, errors == Console.Error && !Console.IsErrorRedirected);
        try
        {
            // With --from, the given paths are made absolute and installed from local files
            // instead of being downloaded.
            if (options.From.Count > 0)
                await engines.InstallFromFilesAsync(package, [.. options.From.Select(Path.GetFullPath)], progress, cancellationToken);
            else
                await engines.InstallAsync(package, progress, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation counts as cancelled only when the caller's token requested it. Any
            // other OperationCanceledException, such as a timeout, lands in the general catch as a
            // failure.
            return new Result(package.Id, "cancelled", $"Installing {package.Id} was cancelled.");
        }
        catch (Exception exception)
        {
            return new Result(package.Id, "failed", ErrorText(exception, host), ErrorKey: exception.GetBaseException() is Core.Conversion.ConversionRefusedException refused ? refused.ErrorKey : null);
        }
        finally
        {
            // Finish runs on every path, so a half-written live line is ended before RunAsync
            // reports the result.
            progress.Finish();
        }
        // The copy status captured before installing decides the wording: an outdated copy reads
        // "Updated …", while a fresh install reads "Installed …".
        return new Result(package.Id, "installed", copy.Outdated ? $"Updated {package.Id} to {version}." : $"Installed {package.Id} {version}.", Version: version);
    }

    static async Task<Result> DownloadAsync(EnginePackage package, CliOptions options, CliHost host, TextWriter errors, CancellationToken cancellationToken)
    {
        var engines = host.Engines;
        if (!CanDownload(engines, package))
            return new Result(package.Id, "failed", UnavailableReason(package));
        var version = Version(engines, package);
        // The output folder is resolved to an absolute path, so the success message shows exactly
        // where the files went.
        var folder = Path.GetFullPath(options.Output);
        var progress = new InstallProgress(package.Id, version, options.Quiet ? null : errors, options.Json, errors == Console.Error && !Console.IsErrorRedirected);
        IReadOnlyList<string> files;
        try { files = await engines.SaveFilesAsync(package, folder, progress, cancellationToken); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new Result(package.Id, "cancelled", $"Downloading {package.Id} was cancelled.");
        }
        catch (Exception exception)
        {
            return new Result(package.Id, "failed", ErrorText(exception, host));
        }
        finally
        {
            progress.Finish();
        }
        // The message lists only the file names, while the JSON "files" array keeps the full paths
        // returned by SaveFilesAsync.
        return new Result(package.Id, "saved", $"Saved {package.Id} {version} to {folder}: {string.Join(", ", files.Select(Path.GetFileName))}. " +
            $"Install it there with: filee engines install {package.Id} --from <folder>", Version: version, Files: files);
    }

    /// <summary>
    /// Only copies Filee installed itself are uninstalled. External copies and missing installs
    /// return skipped, which does not change the exit code.
    /// </summary>
    static Result Remove(EnginePackage package, EngineInstaller engines)
    {
        var copy = engines.StatusOf(package);
        if (copy.Status == EngineCopyStatus.External)
            return new Result(package.Id, "skipped", copy.FromSystem
                ? $"{package.Id} uses the copy found at {copy.Folder}; Filee didn't download it."
                : $"{package.Id} uses your own copy at {copy.Folder}; Filee didn't download it.");
        if (copy.Status == EngineCopyStatus.NotInstalled)
            return new Result(package.Id, "skipped", $"{package.Id} is not installed.");
        try
        {
            engines.Uninstall(package);
            return new Result(package.Id, "removed", "Removed " + package.Id + ".");
        }
        catch (EngineBusyException exception)
        {
            return new Result(package.Id, "failed", exception.Message);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new Result(package.Id, "failed", $"{package.Id} is in use; close Filee or wait for the conversion to finish.");
        }
    }

    /// <summary>
    /// Network errors keep their own message. A refused conversion anywhere in the chain is shown
    /// as the host's text for its ErrorKey, with the detail appended in parentheses when it is not
    /// blank. Anything else shows the innermost exception's message.
    /// </summary>
    static string ErrorText(Exception ex, CliHost host)
    {
        if (ex is HttpRequestException) return ex.Message;
        if (ex.GetBaseException() is Core.Conversion.ConversionRefusedException refused)
            return host.Texts[refused.ErrorKey] + (string.IsNullOrWhiteSpace(refused.Detail) ? "" : " (" + refused.Detail + ")");
        return ex.GetBaseException().Message;
    }

    /// <summary>
    /// A package is downloadable only if it lists at least one component and every component is
    /// present in the installer's component table. An empty component list therefore counts as
    /// unavailable.
    /// </summary>
    static bool CanDownload(EngineInstaller engines, EnginePackage package)
        => package.Components.Count > 0 && package.Components.All(engines.Components.ContainsKey);

    /// <summary>
    /// The package version is taken from its first component. Callers check CanDownload first, so
    /// the lookup key exists.
    /// </summary>
    static string Version(EngineInstaller engines, EnginePackage package)
        => engines.Components[package.Components[0]].Version;

    /// <summary>
    /// The download size is the sum of all component sizes.
    /// </summary>
    static long DownloadSize(EngineInstaller engines, EnginePackage package)
        => package.Components.Sum(c => engines.Components[c].Size);

    /// <summary>
    /// Falls back to a generic platform message when EngineDownloads gives no specific reason.
    /// </summary>
    static string UnavailableReason(EnginePackage package)
        => EngineDownloads.UnavailableReason(package)
           ?? $"No Filee download of {package.Id} is available for {EngineDownloads.RuntimeIdentifier}.";

    /// <summary>
    /// Uses whole megabytes below one gigabyte, with a floor of 1 MB, so 500_000 bytes shows "1 MB"
    /// and 450_000_000 shows "450 MB". From one gigabyte up it uses one decimal, so 1_500_000_000
    /// shows "1.5 GB".
    /// </summary>
    static string Bytes(long bytes)
        => bytes < 1_000_000_000 ? $"{Math.Max(1, bytes / 1_000_000)} MB" : FormattableString.Invariant($"{bytes / 1e9:0.0} GB");

    /// <summary>
    /// Precision narrows as sizes grow: 2.5e9 gives "2.50 GB", 250e6 gives "250 MB", 12.3e6 gives
    /// "12.3 MB", and 45_000 gives "45 KB". Negative values clamp to 0 KB.
    /// </summary>
    static string Amount(double bytes)
        => bytes switch
        {
            >= 1e9 => FormattableString.Invariant($"{bytes / 1e9:0.00} GB"),
            >= 1e8 => FormattableString.Invariant($"{bytes / 1e6:0} MB"),
            >= 1e6 => FormattableString.Invariant($"{bytes / 1e6:0.0} MB"),
            _ => FormattableString.Invariant($"{Math.Max(0, bytes / 1000):0} KB"),
        };

    /// <summary>Progress to standard error: one line per step and every tenth part of it, overwritten with carriage returns in a terminal.</summary>
    sealed class InstallProgress(string id, string? version, TextWriter? errors, bool json, bool live) : IProgress<EngineInstallProgress>
    {
        /// <summary>
        /// Report can be called from whichever thread the installer uses, so the lock serializes
        /// writes and keeps the shared step and width state consistent.
        /// </summary>
        readonly Lock _gate = new();
        (EngineInstallStage, string ComponentId)? _step;
        /// <summary>
        /// Starting at -1 ensures the first report of a step prints even at fraction 0, whose tenth
        /// is 0.
        /// </summary>
        int _tenth = -1;
        /// <summary>
        /// Holds the length of the text currently on the live line, or 0 when the line is closed.
        /// It stays 0 in non-live mode.
        /// </summary>
        int _width;

        public void Report(EngineInstallProgress value)
        {
            // A null writer means quiet mode, so nothing is written, not even JSON lines.
            if (errors == null) return;
            lock (_gate)
            {
                if (json)
                {
                    errors.WriteLine(JsonLine(value));
                    return;
                }
                var text = value.Stage switch
                {
                    EngineInstallStage.Downloading => $"Downloading {id} {version}: {Amount(value.BytesDone)} / {Amount(value.BytesTotal)} ({(int)(value.Fraction * 100)}%)",
                    EngineInstallStage.Copying => $"Copying {id} {version}: {Amount(value.BytesDone)} / {Amount(value.BytesTotal)} ({(int)(value.Fraction * 100)}%)",
                    _ => $"Unpacking {value.ComponentId}…",
                };
                var step = (value.Stage, value.ComponentId);
                // A new step is a change of stage or component. It resets the tenth counter, so
                // the next step prints from its start.
                var fresh = _step == null || _step.Value != step;
                // For example, a fraction of 0.37 gives tenth 3. Non-live output prints again only
                // once a later report reaches tenth 4.
                var tenth = (int)(value.Fraction * 10);
                if (fresh) _tenth = -1;
                if (live)
                {
                    if (fresh) EndLine();
                    // The carriage return rewrites the same line. Padding to the previous text's
                    // width blanks out any leftover characters when the new text is shorter.
                    errors.Write('\r' + text.PadRight(_width));
                    _width = text.Length;
                }
                else if (fresh || tenth > _tenth)
                {
                    errors.WriteLine(text);
                }
                _step = step;
                _tenth = Math.Max(_tenth, tenth);
            }
        }

        public void Finish()
        {
            lock (_gate) EndLine();
        }

        void EndLine()
        {
            // Writes a newline only when a live line is open, so non-live and JSON output never
            // gain blank lines.
            if (errors == null || _width == 0) return;
            errors.WriteLine();
            _width = 0;
        }

        /// <summary>One object per line, short keys, the way NDJSON tools expect it.</summary>
        string JsonLine(EngineInstallProgress value)
        {
            using var memory = new MemoryStream();
            // The inner using disposes the writer, which flushes its bytes into the stream before
            // ToArray reads them.
            using (var json = new Utf8JsonWriter(memory))
            {
                json.WriteStartObject();
                json.WriteString("id", id);
                json.WriteString("stage", value.Stage.ToString().ToLowerInvariant());
                json.WriteString("component", value.ComponentId);
                // The fraction is rounded to four decimals to keep each line short.
                json.WriteNumber("fraction", Math.Round(value.Fraction, 4));
                json.WriteNumber("bytesDone", value.BytesDone);
                json.WriteNumber("bytesTotal", value.BytesTotal);
                json.WriteEndObject();
            }
            return Encoding.UTF8.GetString(memory.ToArray());
        }
    }

    /// <summary>
    /// State is one of skipped, failed, cancelled, installed, saved or removed. Version and Files
    /// are set only on the paths that know them, and ErrorKey only for refused installs.
    /// </summary>
    sealed record Result(string Id, string State, string Message, string? Version = null, string? ErrorKey = null, IReadOnlyList<string>? Files = null);
}
