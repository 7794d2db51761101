// Stand-in for the Unity player: dotnet run --project stubs/Player -- [--input FILE] [--seconds N] [--prefs FILE] [game arguments]
using System;
using System.Globalization;
using System.IO;

/// <summary>
/// Unlike the Unity player, input comes from the --input file's lines, replayed as a script.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        string input = null, prefs = null; double? seconds = null;
        for (int i = 0; i + 1 < args.Length; i++)
            switch (args[i])
            {
                case "--input": input = args[++i]; break;
                case "--prefs": prefs = args[++i]; break;
                case "--seconds": seconds = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
            }
        var script = PlayerHost.Script(input == null ? Array.Empty<string>() : File.ReadAllLines(input));
        PlayerHost.Boot(prefs);
        int code = PlayerHost.Run(script, seconds);
        if (PlayerHost.Errors > 0) Console.Error.WriteLine(PlayerHost.Errors + " errors/exceptions logged");
        return code;
    }
}
