using MpcNe.Playback;
using MpcNe.Playback.Output;

namespace MpcNe.Configuration;

/// <summary>
/// An explicit choice of output device, combining which API to use with which device.
/// Persisted as (<see cref="Kind"/>, <see cref="Id"/>) so a saved selection can always be
/// re-opened — never a guess. A <see langword="null"/> selection means "auto-pick a sensible
/// default" (the historical behavior).
/// </summary>
/// <param name="Kind">Which output API to use.</param>
/// <param name="Id">
/// The device identifier within that API: the ASIO driver name for <see cref="OutputKind.Asio"/>,
/// or the WASAPI <c>MMDevice.ID</c> for the WASAPI kinds.
/// </param>
/// <param name="DisplayName">A human-readable name for the device, shown in the UI.</param>
public sealed record OutputSelection(OutputKind Kind, string? Id, string DisplayName)
{
    /// <summary>Creates a (not yet started) sink for this selection.</summary>
    public IAudioSink CreateSink() => Kind switch
    {
        OutputKind.Asio => new AsioAudioSink(Id
            ?? throw new InvalidOperationException("ASIO output requires driver name in Id")),
        OutputKind.WasapiShared => new WasapiSharedAudioSink(Id),
        OutputKind.WasapiExclusive => new WasapiExclusiveAudioSink(Id),
        _ => throw new InvalidOperationException($"Unknown OutputKind: {Kind}"),
    };

    /// <summary>
    /// True when <paramref name="other"/> refers to the same underlying device — used to detect
    /// that a just-loaded saved setting is the one the player is already open on, so a redundant
    /// reopen can be skipped.
    /// </summary>
    public bool SameIdentity(OutputSelection other) =>
        Kind == other.Kind && string.Equals(Id, other.Id, StringComparison.Ordinal);
}
