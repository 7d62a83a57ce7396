using System.Text;
using System.Text.Json;
using Filee.Engines.Infrastructure;

namespace Filee.Cli;

/// <summary>JSON output shared by the commands: one indented document per run, so tools can read it whole.</summary>
static class Cli
{
    public static void WriteJsonDocument(TextWriter output, Action<Utf8JsonWriter> write)
    {
        using var memory = new MemoryStream();
        // The writer is disposed, which flushes it, before the stream is read.
        using (var json = new Utf8JsonWriter(memory, new JsonWriterOptions { Indented = true })) write(json);
        output.WriteLine(Encoding.UTF8.GetString(memory.ToArray()));
    }

    public static void WriteStrings(Utf8JsonWriter json, string name, IEnumerable<string> values)
    {
        json.WriteStartArray(name);
        foreach (var value in values) json.WriteStringValue(value);
        json.WriteEndArray();
    }
}

/// <summary>What the commands work with. Tests hand in their own installer; the program builds it from the user's settings.</summary>
sealed class CliHost(EngineInstaller engines)
{
    public EngineInstaller Engines { get; } = engines;

    /// <summary>Sentences for the keys of ConversionRefusedException.</summary>
    public IReadOnlyDictionary<string, string> Texts { get; } = new Dictionary<string, string>
    {
        ["EngineFileMissing"] = "A download file of this engine is not among the given files or folders.",
    };

    // No overall timeout, so a large download is not cut off midway; cancellation comes only from
    // the token.
    public CliHost() : this(new EngineInstaller(
        new HttpClient { BaseAddress = Environment.GetEnvironmentVariable("FILEE_ENGINE_SOURCE") is { Length: > 0 } source ? new Uri(source) : null, Timeout = Timeout.InfiniteTimeSpan },
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Filee", "engines"),
        OwnFolders(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Filee", "settings.json")),
        EngineDownloads.Components))
    {
    }

    /// <summary>The engine folders the user set in the app's Settings → Engines; a missing file means none.</summary>
    static IReadOnlyDictionary<string, string> OwnFolders(string settingsFile)
        => (File.Exists(settingsFile) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(settingsFile), JsonSerializerOptions.Web)?.EngineFolders : null)
           ?? new Dictionary<string, string>();

    sealed record Settings(Dictionary<string, string>? EngineFolders);
}
