/*
 * Each test gets a new instance, so the constructor builds a fresh content folder for device 7,
 * and Dispose clears what LicenseManager and SyncManager write into the output folder. Tests start
 * the stub on App.config's ServerUrl, the same address both managers read. They check a refused
 * and an unreachable activation, a saved activation read back from disk, and a sync that runs only
 * after activation.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using VeltaBex.BLL;
using VeltaBex.BLL.License;
using VeltaBex.Stub;
using Xunit;

namespace VeltaBex.Tests
{
    /// <summary>
    /// Activation and sync against the stand-in server. They share the program's folder (the
    /// test output), so they stay in one class, which xunit runs one test at a time.
    /// </summary>
    public class ServerTests : IDisposable
    {
        private readonly string _rootPath = AppContext.BaseDirectory;
        private readonly string _contentPath = Path.Combine(Path.GetTempPath(), "veltabex-stub-" + Guid.NewGuid());
        /// <summary>
        /// Paths relative both to devices/7 on the stub and to the output folder: the three lists
        /// plus every file those lists name.
        /// </summary>
        private readonly string[] _syncedFiles = { "serverSettings.json", "Tracks/playlist.json", "ads_list.json", "Tracks/a.mp3", "Tracks/b.mp3", "Ads/ad.mp3" };

        public ServerTests()
        {
            // Clearing first removes leftovers such as activation.json from a run that stopped
            // before cleanup; the null check of the saved activation depends on it.
            Dispose();
            // Device 7 is the ID the sync test saves, so Run's URL devices/7/ maps to this folder.
            string devicePath = Path.Combine(_contentPath, "devices", "7");
            Directory.CreateDirectory(Path.Combine(devicePath, "Tracks"));
            Directory.CreateDirectory(Path.Combine(devicePath, "Ads"));
            File.WriteAllText(Path.Combine(devicePath, "serverSettings.json"), "{\"playlistIsDynamic\":true}");
            File.WriteAllText(Path.Combine(devicePath, "Tracks/playlist.json"), "[{\"FileName\":\"a.mp3\"},{\"FileName\":\"b.mp3\"}]");
            File.WriteAllText(Path.Combine(devicePath, "ads_list.json"), "[{\"FileName\":\"ad.mp3\",\"RepeatInterval\":15}]");
            File.WriteAllBytes(Path.Combine(devicePath, "Tracks/a.mp3"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(devicePath, "Tracks/b.mp3"), new byte[] { 4, 5 });
            File.WriteAllBytes(Path.Combine(devicePath, "Ads/ad.mp3"), new byte[] { 6 });
        }

        public void Dispose()
        {
            File.Delete(Path.Combine(_rootPath, "activation.json"));
            File.Delete(Path.Combine(_rootPath, "serverSettings.json"));
            File.Delete(Path.Combine(_rootPath, "ads_list.json"));
            foreach (string dir in new[] { Path.Combine(_rootPath, "Tracks"), Path.Combine(_rootPath, "Ads"), _contentPath })
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        private WebApplication StartStub()
        {
            return StubServer.Start(_contentPath, ConfigurationManager.AppSettings["ServerUrl"]);
        }

        [Fact]
        public async Task TryActivate_IsRefusedByTheStub_AndFailsWithoutServer()
        {
            ActivationResult result;
            using (WebApplication stub = StartStub())
            {
                // The stub answers 403, but TryActivate reads the JSON body whatever the status,
                // so the stub's message comes through.
                result = await new LicenseManager().TryActivate("user", "pass", "1234ABCD");
            }
            Assert.False(result.Success);
            Assert.Equal("This server activates no device.", result.Message);

            // With the stub disposed nothing listens at the URL, so the post fails and the caught
            // exception gives the unreachable message.
            result = await new LicenseManager().TryActivate("user", "pass", "1234ABCD");
            Assert.False(result.Success);
            Assert.Contains("could not be reached", result.Message);
        }

        [Fact]
        public void SavedActivation_ReadsBack_AndNoneGivesNull()
        {
            var licMgr = new LicenseManager();
            Assert.Null(licMgr.GetSavedActivation());

            licMgr.SaveActivation("1234ABCD", "7");

            // A new instance shows the values come from activation.json, not from the first
            // instance's state.
            Activation saved = new LicenseManager().GetSavedActivation();
            Assert.Equal("1234ABCD", saved.LogicalDriveID);
            Assert.Equal("7", saved.DeviceID);
        }

        [Fact]
        public void Sync_BringsTheDevicesFiles_OnlyWhenActivated()
        {
            using (WebApplication stub = StartStub())
            {
                new SyncManager().Run();
                // Without an activation Run returns before any request, so nothing is fetched.
                Assert.DoesNotContain(_syncedFiles, file => File.Exists(Path.Combine(_rootPath, file)));

                new LicenseManager().SaveActivation("1234ABCD", "7");
                new SyncManager().Run();
            }

            foreach (string file in _syncedFiles)
            {
                // Byte-for-byte equality shows files are stored as served, with no decryption.
                Assert.Equal(File.ReadAllBytes(Path.Combine(_contentPath, "devices", "7", file)), File.ReadAllBytes(Path.Combine(_rootPath, file)));
            }
        }
    }
}
