/*
 * The command line, read once at start by App.OnStartup. Options take their value from the next
 * argument; the first argument that is not an option is the input the player opens at start. A
 * second instance forwards its very first argument, option or not, and the running player opens it
 * only when it is an existing file. A malformed option is logged and left unset, so a bad command
 * line still starts the player.
 */
using MpcNe.Playback.Output;

namespace MpcNe.Configuration;

public static class CliOptions
{
    /// <summary>--probe-video PATH: decode the file's video to its end, log the PTS check and exit.</summary>
    public static string? ProbeVideoPath { get; private set; }

    /// <summary>--output asio|wasapi-shared|wasapi-exclusive: the output to play through, over the saved one.</summary>
    public static OutputKind? OutputOverride { get; private set; }

    /// <summary>--asio-driver TEXT: use only the ASIO driver whose name contains TEXT.</summary>
    public static string? AsioDriverSubstring { get; private set; }

    /// <summary>--wasapi-device TEXT: use only the WASAPI endpoint whose name contains TEXT.</summary>
    public static string? WasapiDeviceSubstring { get; private set; }

    /// <summary>--sequence-folder PATH: the base folder the sequence run scans for setup files.</summary>
    public static string? PlaybackFolderPath { get; private set; }

    /// <summary>--sequence: play the setup files through every output, one after another.</summary>
    public static bool SequenceRun { get; private set; }

    /// <summary>The first positional argument: a file, folder, playlist, DVD folder or URL to play at start.</summary>
    public static string? InputPath { get; private set; }

    public static void Parse(string[] args)
    {
        ProbeVideoPath = null;
        OutputOverride = null;
        AsioDriverSubstring = null;
        WasapiDeviceSubstring = null;
        PlaybackFolderPath = null;
        SequenceRun = false;
        InputPath = null;

        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                InputPath ??= arg;
                continue;
            }

            if (arg == "--sequence")
            {
                SequenceRun = true;
                continue;
            }

            if (arg is not ("--probe-video" or "--output" or "--asio-driver" or "--wasapi-device" or "--sequence-folder"))
            {
                AsioDiagnosticLog.Line($"[Cli] unknown option ignored: {arg}");
                continue;
            }

            if (i + 1 >= args.Length)
            {
                AsioDiagnosticLog.Line($"[Cli] option {arg} needs a value — ignored");
                continue;
            }

            string value = args[++i];
            switch (arg)
            {
                case "--probe-video":
                    ProbeVideoPath = value;
                    break;
                case "--output":
                    OutputOverride = ParseOutputKind(value);
                    if (OutputOverride is null)
                    {
                        AsioDiagnosticLog.Line($"[Cli] --output takes asio, wasapi-shared or wasapi-exclusive, not '{value}' — ignored");
                    }
                    break;
                case "--asio-driver":
                    AsioDriverSubstring = value;
                    break;
                case "--wasapi-device":
                    WasapiDeviceSubstring = value;
                    break;
                case "--sequence-folder":
                    PlaybackFolderPath = value;
                    break;
            }
        }
    }

    private static OutputKind? ParseOutputKind(string value) => value.ToLowerInvariant() switch
    {
        "asio" => OutputKind.Asio,
        "wasapi-shared" => OutputKind.WasapiShared,
        "wasapi-exclusive" => OutputKind.WasapiExclusive,
        _ => null,
    };
}
