namespace Filee.Cli;

/// <summary>The words after "engines" (a verb and an engine id, or none) and the options.</summary>
sealed record CliOptions(IReadOnlyList<string> Inputs, bool Json, bool Quiet, IReadOnlyList<string> From, string Output = ".");

static class Program
{
    const string Usage = "usage: filee engines [install|download|remove <id>] [--from <path>]... [-o|--output <folder>] [--json] [-q|--quiet]";

    static readonly string[] Verbs = ["install", "download", "remove"];

    public static async Task<int> Main(string[] args)
    {
        var options = Parse(args);
        if (options == null)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        using var cancellation = new CancellationTokenSource();
        // Ctrl+C cancels the running job, which then reports itself cancelled, instead of killing
        // the process halfway through unpacking.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cancellation.Cancel();
        };
        return await EnginesCommand.RunAsync(options, new CliHost(), Console.Out, Console.Error, cancellation.Token);
    }

    /// <summary>Null for anything but a listing or a known verb with one id, which EnginesCommand relies on.</summary>
    internal static CliOptions? Parse(string[] args)
    {
        if (args.Length == 0 || args[0] != "engines") return null;
        var inputs = new List<string>();
        var from = new List<string>();
        string output = ".";
        bool json = false, quiet = false;
        for (var i = 1; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--json": json = true; break;
                case "-q" or "--quiet": quiet = true; break;
                case "--from" when i + 1 < args.Length: from.Add(args[++i]); break;
                case "-o" or "--output" when i + 1 < args.Length: output = args[++i]; break;
                case var word when word.StartsWith('-'): return null;
                default: inputs.Add(args[i]); break;
            }
        }
        var valid = inputs.Count == 0 || (inputs.Count == 2 && Verbs.Contains(inputs[0], StringComparer.OrdinalIgnoreCase));
        return valid ? new CliOptions(inputs, json, quiet, from, output) : null;
    }
}
