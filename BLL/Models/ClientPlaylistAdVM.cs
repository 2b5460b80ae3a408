using System;

namespace VeltaBex.Models
{
    /// <summary>
    /// An ad of ads_list.json and when it may play.
    /// </summary>
    public class ClientPlaylistAdVM
    {
        public string FileName { get; set; }
        /// <summary>
        /// Bit mask of the days: Monday is 1, Sunday 64.
        /// </summary>
        public int DaysOfWeek { get; set; }
        /// <summary>
        /// Minutes between plays (6, 15, 30 or 60); 0 plays at SpecifficTime.
        /// </summary>
        public int? RepeatInterval { get; set; }
        public DateTime? StDateDt { get; set; }
        public DateTime? EndDateDt { get; set; }
        public DateTime? SpecifficTime { get; set; }
        public DateTime? LastPlayed { get; set; }
    }
}
