namespace VeltaBex.Models
{
    /// <summary>
    /// The device's settings of serverSettings.json.
    /// </summary>
    public class DeviceSettingsDTO
    {
        public bool adsBreakPlaylist { get; set; }
        public bool adsStackInBlocks { get; set; }
        public bool playlisIstUsingTimeZones { get; set; }
        public bool playlistIsDynamic { get; set; }
    }
}
