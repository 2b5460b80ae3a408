namespace VeltaBex.BLL.License
{
    /// <summary>
    /// The saved activation: the drive it was made on and the device ID the server gave.
    /// </summary>
    public class Activation
    {
        public string LogicalDriveID { get; set; }
        public string DeviceID { get; set; }
    }
}
