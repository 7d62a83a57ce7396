/*
 * Runs the engines command end to end against a real EngineInstaller whose HttpClient sends
 * requests to the in-process ZipServer instead of a network. The install root, the PATH folder and
 * any saved downloads all live under a fresh temporary folder. Most tests pass a command line
 * through Program.Parse and EnginesCommand.RunAsync and check the exit code, standard output and
 * standard error. The constructor points PATH at an empty test folder, and Dispose restores PATH
 * and deletes the temporary folder. ZipServer counts requests, so tests can show when the network
 * was or was not used.
 */
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Filee.Cli;
using Filee.Engines.Infrastructure;
using Xunit;

namespace Filee.Tests;

public sealed class EnginesCommandTests : IDisposable
{
    /// <summary>
    /// The folder gets a unique name, and Root and SystemFolder sit under it, so the single delete
    /// in Dispose removes everything a test made.
    /// </summary>
    readonly string _temp = Directory.CreateTempSubdirectory("filee-tests").FullName;
    /// <summary>
    /// Read before the constructor overwrites PATH, so that Dispose can put the old value back.
    /// </summary>
    readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    /// <summary>
    /// One server per test; Requests keeps counting across every RunAsync call in the same test.
    /// </summary>
    readonly ZipServer _server = new();

    public EnginesCommandTests()
    {
        // The engines on this machine must not decide the results, so PATH holds only a folder of the test's.
        Directory.CreateDirectory(SystemFolder);
        Environment.SetEnvironmentVariable("PATH", SystemFolder);
    }

    string Root => Path.Combine(_temp, "engines");
    string SystemFolder => Path.Combine(_temp, "system");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Directory.Delete(_temp, true);
    }

    /// <summary>
    /// Each call builds a new host, so calls share state only through the files under Root. With
    /// serverSet false, BaseAddress stays null, which DownloadAsync refuses. The parse result is
    /// taken as non-null, so only valid command lines are passed here; usage errors go through
    /// Program.Main instead.
    /// </summary>
    async Task<(int Code, string Output, string Errors)> RunAsync(string command, IReadOnlyDictionary<string, string>? ownFolders = null, bool serverSet = true)
    {
        var http = new HttpClient(_server) { BaseAddress = serverSet ? new Uri("http://engines.test/") : null };
        var host = new CliHost(new EngineInstaller(http, Root, ownFolders ?? new Dictionary<string, string>(), EngineDownloads.Components));
        var (output, errors) = (new StringWriter(), new StringWriter());
        var code = await EnginesCommand.RunAsync(Program.Parse(command.Split(' '))!, host, output, errors, CancellationToken.None);
        // Trimming drops the newline that WriteLine adds, so tests can compare whole sentences
        // exactly.
        return (code, output.ToString().Trim(), errors.ToString());
    }

    [Fact]
    public async Task ListsEveryPackageAsJson()
    {
        var (code, output, _) = await RunAsync("engines --json");
        Assert.Equal(0, code);
        var json = JsonDocument.Parse(output).RootElement;
        Assert.Equal(EngineDownloads.RuntimeIdentifier, json.GetProperty("platform").GetString());
        var engines = json.GetProperty("engines").EnumerateArray().ToList();
        Assert.Equal(["libreoffice", "pandoc", "ghostscript", "ffmpeg", "calibre"], engines.Select(e => e.GetProperty("id").GetString()));
        // Index 3 is ffmpeg, by catalogue order. It counts as not installed because Root is empty
        // and PATH holds only the empty test folder.
        Assert.Equal("notinstalled", engines[3].GetProperty("status").GetString());
        Assert.Equal("7.1", engines[3].GetProperty("version").GetString());
        // calibre lists no components, so it is the one package with nothing to download.
        Assert.False(engines[4].GetProperty("downloadable").GetBoolean());
    }

    [Fact]
    public async Task InstallUnpacksTheDownloadIntoTheEngineFolder()
    {
        var (code, output, errors) = await RunAsync("engines install ffmpeg");
        Assert.Equal(0, code);
        Assert.Equal("Installed ffmpeg 7.1.", output);
        Assert.Contains("Downloading ffmpeg 7.1", errors);
        // The 100755 mode that ZipServer stores must survive extraction. Windows has no such mode,
        // so the check is skipped there.
        Assert.True(OperatingSystem.IsWindows() || File.GetUnixFileMode(Path.Combine(Root, "ffmpeg", "ffmpeg")).HasFlag(UnixFileMode.UserExecute));
        // The downloaded file goes once it is unpacked.
        Assert.Equal(["ffmpeg"], Directory.GetDirectories(Root).Select(Path.GetFileName));
    }

    [Fact]
    public async Task DownloadedFilesInstallWithoutTheNetwork()
    {
        var saved = Path.Combine(_temp, "saved");
        var (code, _, _) = await RunAsync($"engines download pandoc -o {saved}");
        Assert.Equal(0, code);
        Assert.True(File.Exists(Path.Combine(saved, EngineDownloads.Components["pandoc"].FileName)));
        // This snapshot is taken after the download. Finding the same count after the install
        // shows that installing from files made no request.
        var requests = _server.Requests;
        (code, var output, _) = await RunAsync($"engines install pandoc --from {saved}");
        Assert.Equal(0, code);
        Assert.Equal("Installed pandoc 3.6.4.", output);
        Assert.Equal(requests, _server.Requests);
        Assert.True(File.Exists(Path.Combine(Root, "pandoc", "pandoc")));
    }

    [Fact]
    public async Task RemoveDeletesFileesOwnCopy()
    {
        await RunAsync("engines install ffmpeg");
        var (code, output, _) = await RunAsync("engines remove ffmpeg");
        Assert.Equal(0, code);
        Assert.Equal("Removed ffmpeg.", output);
        Assert.False(Directory.Exists(Path.Combine(Root, "ffmpeg")));
    }

    [Fact]
    public async Task InstallIsSkippedWhenCurrentAndUpdatesAnOlderCopy()
    {
        await RunAsync("engines install ffmpeg");
        var (code, output, _) = await RunAsync("engines install ffmpeg");
        Assert.Equal(0, code);
        Assert.Equal("ffmpeg 7.1 is already installed.", output);
        // Writing an older version into the version file makes StatusOf report the copy as
        // outdated, so the next install updates it instead of skipping it.
        File.WriteAllText(Path.Combine(Root, "ffmpeg", ".filee-version"), "7.0");
        (_, output, _) = await RunAsync("engines install ffmpeg");
        Assert.Equal("Updated ffmpeg to 7.1.", output);
    }

    [Fact]
    public async Task InstallSkipsTheUsersOwnCopy()
    {
        // StatusOf returns the user's folder before it looks at Filee's own copy, so nothing is
        // downloaded and the server sees no request.
        var (code, output, _) = await RunAsync("engines install ffmpeg", new Dictionary<string, string> { ["ffmpeg"] = _temp });
        Assert.Equal(0, code);
        Assert.Contains("uses your own copy at " + _temp, output);
        Assert.Equal(0, _server.Requests);
    }

    [Fact]
    public async Task RemoveLeavesOwnAndSystemCopiesAlone()
    {
        var own = new Dictionary<string, string> { ["pandoc"] = _temp };
        await RunAsync("engines install pandoc");
        var (code, output, _) = await RunAsync("engines remove pandoc", own);
        Assert.Equal(0, code);
        Assert.Equal($"pandoc uses your own copy at {_temp}; Filee didn't download it.", output);
        Assert.True(Directory.Exists(Path.Combine(Root, "pandoc")));
        // StatusOf only checks whether the executable exists on PATH, so an empty file is enough
        // to count as a system copy.
        File.WriteAllText(Path.Combine(SystemFolder, "ffmpeg"), "");
        (_, output, _) = await RunAsync("engines remove ffmpeg");
        Assert.Equal($"ffmpeg uses the copy found at {SystemFolder}; Filee didn't download it.", output);
        Assert.True(File.Exists(Path.Combine(SystemFolder, "ffmpeg")));
    }

    [Fact]
    public async Task InstallFailsWithAReasonWhenNothingCanBeDownloaded()
    {
        var (code, _, errors) = await RunAsync("engines install calibre");
        Assert.Equal(1, code);
        Assert.Contains("calibre is not offered as a Filee download", errors);
        (code, _, errors) = await RunAsync("engines install ffmpeg", serverSet: false);
        Assert.Equal(1, code);
        Assert.Contains("FILEE_ENGINE_SOURCE", errors);
    }

    [Fact]
    public async Task MissingFromFileFailsWithItsErrorKey()
    {
        // The temporary folder holds no zip, so the file lookup throws EngineFileMissing before
        // anything is locked. With --json, the failure is written to the output as a JSON
        // document.
        var (code, output, _) = await RunAsync($"engines install ffmpeg --from {_temp} --json");
        Assert.Equal(1, code);
        var json = JsonDocument.Parse(output).RootElement;
        Assert.Equal("EngineFileMissing", json.GetProperty("errorKey").GetString());
        Assert.Contains(EngineDownloads.Components["ffmpeg"].FileName, json.GetProperty("error").GetString());
    }

    [Fact]
    public async Task HeldLockMakesRemoveFailAsBusy()
    {
        await RunAsync("engines install ffmpeg");
        // Holding the lock file with no sharing stands in for another filee process. Lock's own
        // open then fails and reports the package as busy, and the folder is left in place.
        using (new FileStream(Path.Combine(Root, "ffmpeg.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            var (code, _, errors) = await RunAsync("engines remove ffmpeg");
            Assert.Equal(1, code);
            Assert.Contains("ffmpeg is being installed or removed by another filee", errors);
        }
        Assert.True(Directory.Exists(Path.Combine(Root, "ffmpeg")));
    }

    [Fact]
    public async Task UnknownEnginesAndUsageErrorsExitWith2()
    {
        // "install nosuch" passes Parse, so this exit code comes from the command. The two Main
        // calls fail in Parse: one has no id, and the other has an unknown verb.
        Assert.Equal(2, (await RunAsync("engines install nosuch")).Code);
        Assert.Equal(2, await Program.Main(["engines", "install"]));
        Assert.Equal(2, await Program.Main(["engines", "frob", "ffmpeg"]));
    }

    /// <summary>Serves each catalogue component's file as a zip of one executable script, as the download server does.</summary>
    sealed class ZipServer : HttpMessageHandler
    {
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            // Paths are matched against each component's file name at the server root, as resolved
            // from BaseAddress. Any other path gets a 404.
            var component = EngineDownloads.Components.Values.FirstOrDefault(c => request.RequestUri!.AbsolutePath == "/" + c.FileName);
            if (component == null) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            var memory = new MemoryStream();
            // leaveOpen keeps the stream usable after disposal, and disposing the archive writes
            // its central directory, which must happen before the bytes are read.
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            {
                var entry = zip.CreateEntry(component.Id);
                // Octal 100755 is a regular file with mode rwxr-xr-x. Zip keeps the Unix mode in
                // the high 16 bits of the external attributes, hence the shift.
                entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using var writer = new StreamWriter(entry.Open());
                writer.Write($"#!/bin/sh\necho {component.Id} {component.Version}\n");
            }
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(memory.ToArray()) });
        }
    }
}
