namespace VeltaBex.Models
{
    /// <summary>
    /// The track or ad the player has open.
    /// </summary>
    public class Song
    {
        public static readonly Song EmptySong = new Song { Name = string.Empty, FilePath = string.Empty };

        public string Name { get; set; }
        public string FilePath { get; set; }
    }
}
