namespace VeltaBex.BLL.License
{
    /// <summary>
    /// The licence server's answer to an activation.
    /// </summary>
    public class ActivationResult
    {
        public bool Success { get; set; }
        public string DeviceID { get; set; }
        public string Message { get; set; }
    }
}
