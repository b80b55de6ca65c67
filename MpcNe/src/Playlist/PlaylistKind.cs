/*
 * The two playlists the player keeps apart: music and video.
 */
namespace MpcNe.Playlist;

public enum PlaylistKind
{
    Music,
    Video,
}
