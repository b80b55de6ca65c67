/*
 * Enumerations for preference values: start-up display, playlist repeat, theme, audio output,
 * playlist side and downloader update channel. Each starts at zero, so its first member is the
 * default value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using MpcNe.Playback;

namespace MpcNe.Configuration;

public enum InitialDisplay
{
    Actual,
    FitHeight,
    FullScreen,
}

public enum PlaylistRepeatMode
{
    Off,
    All,
    One,
}

public enum ThemeKind
{
    System,
    Light,
    Dark,
}

public enum OutputKind
{
    WasapiShared,
    WasapiExclusive,
    Asio,
}

public enum PlaylistPaneSide
{
    Left,
    Right,
}

public enum YtdlpUpdateChannel
{
    Stable,
    Nightly,
}
