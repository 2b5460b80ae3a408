using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace VeltaBex.BLL.License
{
    public class LicenseManager
    {
        private const string ACTIVATION_FILE = "activation.json";
        private string _activationPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ACTIVATION_FILE);

        /// <summary>
        /// Asks the licence server to activate this device; a server that cannot be reached gives
        /// a failed result that says so.
        /// </summary>
        public async Task<ActivationResult> TryActivate(string userName, string password, string logicalDriveID)
        {
            string body = JsonConvert.SerializeObject(new { userName, password, logicalDriveID });
            try
            {
                using (var client = new HttpClient())
                using (HttpResponseMessage response = await client.PostAsync(ConfigurationManager.AppSettings["ServerUrl"] + "api/activate", new StringContent(body, Encoding.UTF8, "application/json")))
                {
                    return JsonConvert.DeserializeObject<ActivationResult>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return new ActivationResult { Success = false, Message = "The activation server could not be reached: " + ex.Message };
            }
        }

        /// <summary>
        /// Saves the drive code and the device ID in the program's folder.
        /// </summary>
        public void SaveActivation(string logicalDriveID, string deviceID)
        {
            File.WriteAllText(_activationPath, JsonConvert.SerializeObject(new Activation { LogicalDriveID = logicalDriveID, DeviceID = deviceID }));
        }

        /// <summary>
        /// The saved activation, or null if the device was never activated.
        /// </summary>
        public Activation GetSavedActivation()
        {
            return File.Exists(_activationPath) ? JsonConvert.DeserializeObject<Activation>(File.ReadAllText(_activationPath)) : null;
        }
    }
}
