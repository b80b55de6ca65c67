/*
 * Three rising levels of idle suppression, visible only inside this assembly.
 */
namespace MpcNe.Playback;

internal enum IdleSuppression
{
    None,
    Sleep,
    DisplayAndSleep,
}
