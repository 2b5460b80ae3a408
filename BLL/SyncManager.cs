using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json;
using VeltaBex.BLL.License;
using VeltaBex.Models;

namespace VeltaBex.BLL
{
    /// <summary>
    /// Brings the device's settings, playlist, tracks and ads from the server into the program's
    /// folder, where MainViewModel reads them.
    /// </summary>
    public class SyncManager
    {
        private const string TRACKS_DIR = "Tracks";
        private const string ADS_DIR = "Ads";
        private const string TRACKS_FILE = TRACKS_DIR + "/playlist.json";
        private const string ADS_FILE = "ads_list.json";
        private const string SETTINGS_FILE = "serverSettings.json";
        private string _rootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// One sync with the server; does nothing while the device is not activated.
        /// </summary>
        public void Run()
        {
            Activation activation = new LicenseManager().GetSavedActivation();
            if (activation == null)
            {
                return;
            }

            string deviceUrl = ConfigurationManager.AppSettings["ServerUrl"] + "devices/" + activation.DeviceID + "/";
            using (var client = new HttpClient { BaseAddress = new Uri(deviceUrl) })
            {
                Fetch(client, SETTINGS_FILE, true);
                Fetch(client, TRACKS_FILE, true);
                Fetch(client, ADS_FILE, true);

                // Tracks stay encrypted as they come; only files not yet here are fetched.
                foreach (var track in ReadList<TrackApiVM>(TRACKS_FILE))
                {
                    Fetch(client, TRACKS_DIR + "/" + track.FileName, false);
                }
                foreach (var ad in ReadList<ClientPlaylistAdVM>(ADS_FILE))
                {
                    Fetch(client, ADS_DIR + "/" + ad.FileName, false);
                }
            }
        }

        /// <summary>
        /// Copies the server's file at the relative path to the same path here. A file the server
        /// does not have leaves the local one as it is.
        /// </summary>
        private void Fetch(HttpClient client, string relativePath, bool overwrite)
        {
            string localPath = Path.Combine(_rootPath, relativePath);
            if (!overwrite && File.Exists(localPath))
            {
                return;
            }

            using (HttpResponseMessage response = client.GetAsync(relativePath).GetAwaiter().GetResult())
            {
                if (response.IsSuccessStatusCode)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                    File.WriteAllBytes(localPath, response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                }
            }
        }

        private List<T> ReadList<T>(string relativePath)
        {
            string localPath = Path.Combine(_rootPath, relativePath);
            return File.Exists(localPath) ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(localPath)) : new List<T>();
        }
    }
}
