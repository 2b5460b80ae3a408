/*
 * Player states; a SongStatus left at its default value is Stopped.
 */
namespace VeltaBex.Models
{
    public enum SongStatus
    {
        Stopped,
        Playing,
        Paused
    }
}
