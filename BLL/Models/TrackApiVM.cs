using System;

namespace VeltaBex.Models
{
    /// <summary>
    /// A track of Tracks/playlist.json, with its quota for each time zone.
    /// </summary>
    public class TrackApiVM
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public int quota { get; set; }
        public int quota1 { get; set; }
        public int quota2 { get; set; }
        public int quota3 { get; set; }
        public int quota4 { get; set; }
        public DateTime? LastPlayed { get; set; }
    }
}
