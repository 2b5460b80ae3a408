/*
 * Drives a WPF MediaPlayer for a device that plays music tracks and ads. The constructor clears a
 * temp folder and calls Initialize, which loads settings, tracks and ads and starts two timers.
 * From then on, each MediaEnded event reloads settings, lets QueueAds fill _adsBlock, and plays
 * one queued ad unencrypted or else a track chosen by ChooseTrack, which Play decrypts into the
 * temp folder. adsTimer fires every minute and may call BreakForAd to cut in with a fixed-time ad,
 * marshalled to the dispatcher. adsListTimer reloads _adsList. The timer handlers, the media
 * handler and the playback methods share the track list, ad lists, history and the timer6 to
 * timer60 stamps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using VeltaBex.Models;
using System.Windows.Media;
using System.Reflection;
using System.Media;
using System.Timers;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Windows;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Text;
using VeltaBex.BLL;
using Timer = System.Timers.Timer;

namespace VeltaBex.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Running totals of the quota, quota1, quota2, quota3 and quota4 fields across _trackList,
        /// rebuilt by LoadTrackList; TimeZoneIndex pairs quotaSum1 to quotaSum4 with a zone index
        /// for the weighted pick.
        /// </summary>
        private int quotaSum = 0;
        private int quotaSum1 = 0;
        private int quotaSum2 = 0;
        private int quotaSum3 = 0;
        private int quotaSum4 = 0;
        #region Public properties
        public MediaPlayer Player { get; set; }
        public Queue<Song> PlayQueue { get; set; }
        /// <summary>
        /// Last moment each repeat interval of 6, 15, 30 and 60 minutes was found due by QueueAds;
        /// each is reset only when its interval has passed.
        /// </summary>
        private DateTime timer6 = DateTime.Now;
        private DateTime timer15 = DateTime.Now;
        private DateTime timer30 = DateTime.Now;
        private DateTime timer60 = DateTime.Now;
        public List<Song> PlayList
        {
            get
            {
                return _playList;
            }
            set
            {
                _playList = value;
                OnPropertyChanged("PlayList");
            }
        }

        public Song CurrentSong
        {
            get
            {
                return _currentSong;
            }

            set
            {
                _currentSong = value;
                OnPropertyChanged("CurrentSong");
            }
        }

        /// <summary>
        /// PlayButtonImage and PlayButtonMessage are computed from Status, so they are announced
        /// here rather than in their own setters; the button is disabled only in the Stopped state.
        /// </summary>
        public SongStatus Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
                PlayButtonEnabled = (_status != SongStatus.Stopped);
                OnPropertyChanged("PlayButtonImage");
                OnPropertyChanged("PlayButtonMessage");
                OnPropertyChanged("Status");
            }
        }

        public bool PlayButtonEnabled
        {
            get
            {
                return _playButtonEnabled;
            }

            set
            {
                _playButtonEnabled = value;
                OnPropertyChanged("PlayButtonEnabled");
            }
        }

        public string AppVersion
        {
            get
            {
                return _appVer;
            }

            set
            {
                _appVer = value;
                OnPropertyChanged("AppVersion");
            }
        }

        #endregion

        #region Private properties and fields
        /// <summary>
        /// Only TimeOfDay of these values is compared, so the date part has no effect; the
        /// boundaries are 23:00, 16:00, 12:00, 07:00 and midnight.
        /// </summary>
        private DateTime[] _timeZones = new DateTime[] {
                new DateTime(2000,1,1, 23, 0, 0),
                new DateTime(2000,1,1, 16, 0, 0),
                new DateTime(2000,1,1, 12, 0, 0),
                new DateTime(2000,1,1, 7, 0, 0),
                new DateTime(2000,1,1, 0, 0, 0),
            };
        /// <summary>
        /// adsTimer runs BreakForAd every 60 seconds; adsListTimer reloads the ad list from disk.
        /// </summary>
        private Timer adsTimer = new Timer { Interval = 60000 };
        private Timer adsListTimer = new Timer { Interval = 530000 }; //8 minutes and 50 seconds
        private string _rootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private string _tmpFilePath = Path.Combine(Assembly.GetExecutingAssembly().Location, "tmp.mp3");
        /// <summary>
        /// history holds original paths of encrypted tracks; historyPos is the index of the current
        /// entry, and -1 means the history is empty.
        /// </summary>
        private List<string> history = new List<string>();
        private int historyPos = -1;
        /// <summary>
        /// _adsList holds every ad read from the ads file; _adsBlock holds the ads waiting to play
        /// before the next track.
        /// </summary>
        private List<ClientPlaylistAdVM> _adsList = new List<ClientPlaylistAdVM>();
        private List<ClientPlaylistAdVM> _adsBlock = new List<ClientPlaylistAdVM>();

        // This list track every ad currently in the main playlist
        private List<ClientPlaylistAdVM> _adsPlayedLast60min = new List<ClientPlaylistAdVM>();

        private const string DEFAULT_DIR = "Tracks";
        private const string DEFAULT_ADS_DIR = "Ads";
        private const string TRACKS_FILE = "playlist.json";
        private const string ADS_FILE = "ads_list.json";
        private const string SETTINGS_FILE = "serverSettings.json";
        /// <summary>
        /// Folder under the user temp path where decrypted copies are written before playback.
        /// </summary>
        private string _tmpPath;
        private List<Song> _playList;
        private List<TrackApiVM> _trackList;
        private DeviceSettingsDTO _deviceSettings;
        private Song _currentSong;
        private SongStatus _status;
        private bool _playButtonEnabled;
        private string _appVer;
        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Constructor
        public MainViewModel()
        {
            // Status is set to Stopped before Initialize so the first Play call opens a track
            // instead of toggling pause; the constructor does not return until at least one track
            // is loaded, and exceptions from loading propagate out of it.
            quotaSum = quotaSum1 = quotaSum2 = quotaSum3 = quotaSum4 = 0;
            Player = new MediaPlayer();
            CurrentSong = Song.EmptySong;
            Status = SongStatus.Stopped;
            PlayList = new List<Song>();
            PlayQueue = new Queue<Song>();

            _tmpPath = Path.Combine(Path.GetTempPath(), "atftmpfl");
            if (Directory.Exists(_tmpPath))
            {
                // Deleting and recreating the folder removes decrypted copies left from an earlier
                // run.
                Directory.Delete(_tmpPath, true);
            }
            Directory.CreateDirectory(_tmpPath);

            timer6 = timer15 = timer30 = timer60 = DateTime.Now;
            Initialize();
        }
        #endregion
        #region Methods
        #region Public methods
        /// <summary>
        /// Pauses playback if there is a music file opened.
        /// </summary>
        public void Pause()
        {
            // Status becomes Paused whatever the previous state was, so a later Play call resumes
            // the open media instead of opening a new track.
            Player.Pause();
            Status = SongStatus.Paused;
        }
                /// <summary>
        /// Starts/Resumes playback if there is a music file opened, otherwise the default file is played.
        /// </summary>
        /// <param name="TrackPath">Optional track path. If specified the program will play the track on the given path</param>
        public void Play(string TrackPath = "", bool trackIsEncrypted = true)
        {
            // This checks if the player is stopped, if it is
            // the Status is changed to playing.
            // Otherwise (if paused or already playing) a different code is performed
            if (Status == SongStatus.Stopped)
            {
                // Only the Stopped state opens new media; Playing and Paused just toggle the
                // already open media.
                string trackFileName = string.Empty;
                Player.Close();

                // With no path given, ChooseTrack picks one; Path.Combine returns its last
                // argument unchanged when that is rooted, so the full paths set by the JSON branch
                // of LoadTrackList pass through as they are.
                if (string.IsNullOrWhiteSpace(TrackPath))
                {
                    trackFileName = ChooseTrack().FileName;
                    TrackPath = Path.Combine(_rootPath, DEFAULT_DIR, trackFileName);
                }

                if (!string.IsNullOrWhiteSpace(TrackPath) && File.Exists(TrackPath))
                {
                    string filePath = TrackPath;

                    if (trackIsEncrypted)
                    {
                        // Every earlier decrypted copy is deleted, so the temp folder holds only
                        // the file about to play.
                        Array.ForEach(Directory.GetFiles(_tmpPath), File.Delete);

                        filePath = Path.Combine(_tmpPath, Path.GetFileName(TrackPath));
                        decryptTrack(TrackPath, filePath);
                    }

                    // Only encrypted tracks are stored, by their original path and not the temp
                    // copy, since a replay decrypts again. Plain ads stay out.
                    if (trackIsEncrypted)
                    {
                        AddToHistory(TrackPath);
                    }
                    // filePath is the temp copy for encrypted tracks and the given path itself for
                    // plain files such as ads.
                    Player.Open(new Uri(filePath, UriKind.RelativeOrAbsolute));
                }
                else
                {
                    // If the path is empty or the file is missing, the first entry of the shuffled
                    // track list is opened.
                    Player.Open(new Uri(Path.Combine(_rootPath, DEFAULT_DIR, _trackList.First().FileName), UriKind.RelativeOrAbsolute));
                }

                Player.Play();
                Status = SongStatus.Playing;
            }
            else if (Status == SongStatus.Playing)
            {
                Player.Pause();
                Status = SongStatus.Paused;
            }
            else if (Status == SongStatus.Paused)
            {
                Player.Play();
                Status = SongStatus.Playing;
            }
        }
        public void ScanDirectory(string musicScanDir)
        {
            if (musicScanDir == null)
            {
                throw new ArgumentNullException("musicScanDir", "The collection data load path cant be null");
            }
        }
        /// <summary>
        /// Steps back one entry and replays it; at position 0 it replays the first entry, and with
        /// an empty history it does nothing. With history [a, b, c] at position 2, it moves to 1
        /// and plays b, and AddToHistory adds nothing because b is not the last entry.
        /// </summary>
        public void HistoryPrev()
        {
            if (historyPos > 0)
            {
                historyPos--;
            }
            if (historyPos < 0)
            {
                return;
            }
            string track = history.ElementAt(historyPos);
            if (!string.IsNullOrWhiteSpace(track))
            {
                // Forcing Stopped makes Play open the track rather than toggle pause.
                Status = SongStatus.Stopped;
                Play(track);
            }
        }
        /// <summary>
        /// Moves forward and replays the next entry; at the last entry it plays a new track from
        /// ChooseTrack instead. With history [a, b, c] at position 2, Play picks d, and
        /// AddToHistory appends it and moves the position to 3.
        /// </summary>
        public void HistoryNext()
        {
            int histLenght = history.Count;
            if (historyPos < histLenght - 1)
            {
                historyPos++;
                string track = history.ElementAt(historyPos);
                if (!string.IsNullOrWhiteSpace(track))
                {
                    Status = SongStatus.Stopped;
                    Play(track);
                }
            }
            else {
                Status = SongStatus.Stopped;
                Play();
            }
        }
        #endregion
        #region Private methods

        /// <summary>
        /// Appends only when the history is empty, or when the position is on the last entry and
        /// the name differs from it. Replaying the same track twice in a row therefore adds no
        /// duplicate, and nothing is added while the position sits earlier in the list.
        /// </summary>
        private void AddToHistory(String trackName)
        {
            int histLenght = history.Count;
            if (historyPos == -1 || (historyPos == histLenght - 1 && history[historyPos] != trackName))
            {
                history.Add(trackName);
                historyPos = history.Count - 1;
            }
        }

        /// <summary>
        /// Drops every entry after the current position so the next played track is appended at the
        /// end. With [a, b, c] at position 0, RemoveRange(1, 2) leaves [a].
        /// </summary>
        private void RenewHistory()
        {
            int histLenght = history.Count;
            if (historyPos < histLenght - 1)
            {
                history.RemoveRange(historyPos + 1, histLenght - (historyPos + 1));
            }
        }

        /// <summary>
        /// Loads the tracks from the JSON file or the Tracks folder, and sums each zone's quotas
        /// </summary>
        private void LoadTrackList()
        {
            // The list is created on first use and emptied on every reload; the JSON branch
            // replaces it with a new list.
            if (_trackList == null)
            {
                _trackList = new List<TrackApiVM>();
            }

            _trackList.Clear();

            string path = Path.Combine(_rootPath, DEFAULT_DIR, TRACKS_FILE);
            string tracksDirectoryPath = Path.Combine(_rootPath, DEFAULT_DIR);

            // A dynamic playlist with a JSON file takes its entries and quotas from that file and
            // turns each file name into a full path. Otherwise every mp3 in the folder gets equal
            // quotas of 1000, so all tracks have equal weight.
            if (_deviceSettings.playlistIsDynamic && File.Exists(path))
            {
                _trackList = JsonConvert.DeserializeObject<List<TrackApiVM>>(File.ReadAllText(path));
                foreach (var track in _trackList)
                {
                    track.FileName = Path.Combine(tracksDirectoryPath, track.FileName);
                }
            }
            else
            {
                // A missing Tracks folder throws, while an empty folder yields an empty list,
                // which Initialize keeps retrying.
                if (!Directory.Exists(tracksDirectoryPath))
                {
                    throw new Exception("Не могат да бъдат заредени музикални произведения. Моля уверете се, че има такива в папката.");
                }
                string[] filesInDir = Directory.GetFiles(tracksDirectoryPath, "*.mp3");

                for (int i = 0; i < filesInDir.Length; i++)
                {
                    var fileName = Path.GetFileName(filesInDir[i]);
                    _trackList.Add(new TrackApiVM
                    {
                        FileName = fileName,
                        ID = 0,
                        Name = fileName,
                        quota = 1000,
                        quota1 = 1000,
                        quota2 = 1000,
                        quota3 = 1000,
                        quota4 = 1000
                    });
                }
            }

            // Sums are reset so a reload does not add to the previous totals; with five folder
            // tracks each zone sum becomes 5000.
            quotaSum = quotaSum1 = quotaSum2 = quotaSum3 = quotaSum4 = 0;

            foreach (var track in _trackList)
            {
                quotaSum += track.quota;
                quotaSum1 += track.quota1;
                quotaSum2 += track.quota2;
                quotaSum3 += track.quota3;
                quotaSum4 += track.quota4;
            }

            // ChooseTrack walks the list in order, so reordering changes which track owns which
            // range of the weighted pick but not any track's odds; it does change which track the
            // uniform pick and Play's fallback land on.
            _trackList.Shuffle();
        }
        /// <summary>
        /// Uses the quotas of the current time zone to pick a song
        /// </summary>
        private TrackApiVM ChooseTrack()
        {
            var timeZone = TimeZoneIndex();
            Random rnd = new Random();

            string[] mp3Files = Directory.GetFiles(Path.Combine(_rootPath, DEFAULT_DIR), "*.mp3");

            // The weighted pick runs only for a dynamic playlist whose entry count equals the
            // number of mp3 files on disk.
            if (_deviceSettings.playlistIsDynamic && _trackList.Count > 0 && _trackList.Count == mp3Files.Length)
            {

                int maxQuoteSum = timeZone.Item2;
                // Weighted pick: loto lies in [0, sum), and the loop returns the first track whose
                // running total exceeds it. With quotas 1000, 500 and 2000 (sum 3500) and loto
                // 1200, the first track ends at 1000 and the second at 1500, so the second is
                // returned. A zero-quota track is never returned. A zero sum makes loto 0, so no
                // track is returned and the uniform pick below is used, and a negative sum makes
                // Random.Next throw.
                int loto = rnd.Next(maxQuoteSum); // this is the timezone quota
                int runningTotal = 0;
                foreach (TrackApiVM item in _trackList)
                {
                    int quota = GetQuotaForTZI(item, timeZone.Item1);
                    if (runningTotal + quota > loto)
                    {
                        return item;
                    }
                    runningTotal += quota;
                }
            }

            // When the list and the folder disagree, a file is picked uniformly from disk, polling
            // every 200 ms until at least one mp3 exists. The returned object is new, not an entry
            // of _trackList, and its FileName is a bare name.
            if (_trackList.Count != mp3Files.Length)
            {
                while (mp3Files.Length < 1)
                {
                    mp3Files = Directory.GetFiles(Path.Combine(_rootPath, DEFAULT_DIR), "*.mp3");
                    Thread.Sleep(200);
                }
                int trackCount = mp3Files.Length;

                int rndIndx = rnd.Next(0, trackCount);
                string fileName = Path.GetFileName(mp3Files.ElementAt(rndIndx));

                return new TrackApiVM { ID = 0, FileName = fileName, quota = 1000, quota1 = 1000, quota2 = 1000, quota3 = 1000, quota4 = 1000, Name = fileName, };
            }
            else
            {
                // Reached for a non-dynamic playlist, or when the weighted loop returned nothing;
                // picks uniformly from _trackList.
                int trackCount = _trackList.Count;

                int rndIndx = rnd.Next(0, trackCount);

                return _trackList.ElementAt(rndIndx);
            }
        }

        /// <summary>
        /// Zones 1, 2 and 3 use quota1, quota2 and quota3; any other index, which TimeZoneIndex
        /// gives as 4, uses quota4.
        /// </summary>
        private int GetQuotaForTZI(TrackApiVM track, int timezone)
        {
            int quota = track.quota1;
            switch (timezone)
            {
                case 1: quota = track.quota1; break;
                case 2: quota = track.quota2; break;
                case 3: quota = track.quota3; break;
                default: quota = track.quota4; break;
            }
            return quota;
        }

        /// <summary>
        /// Returns the zone index with its quota sum. Comparisons are strict, so at 14:30 the first
        /// match is after 12:00, giving zone 2, while exactly 12:00:00 falls into zone 1. Times
        /// from midnight through 07:00 match none and keep the default zone 4, the same as after
        /// 23:00.
        /// </summary>
        private (int,int) TimeZoneIndex()
        {
            DateTime tn = DateTime.Now;
            var tz = (4, quotaSum4);
            // [0] = 23:00h; [1] = 16:00h; [2] = 12:00h; [3] = 7:00h; [4] = 00:00h
            if (tn.TimeOfDay > _timeZones[0].TimeOfDay) { tz = (4, quotaSum4); }
            else if (tn.TimeOfDay > _timeZones[1].TimeOfDay) { tz = (3, quotaSum3); }
            else if (tn.TimeOfDay > _timeZones[2].TimeOfDay) { tz = (2, quotaSum2); }
            else if (tn.TimeOfDay > _timeZones[3].TimeOfDay) { tz = (1, quotaSum1); }

            return tz;
        }
        /// <summary>
        /// Reads the device settings: whether ads break the playlist, stack in blocks, and the others
        /// </summary>
        private void LoadSettings()
        {
            string settingsPath = Path.Combine(_rootPath, SETTINGS_FILE);
            if (File.Exists(settingsPath))
            {
                _deviceSettings = JsonConvert.DeserializeObject<DeviceSettingsDTO>(File.ReadAllText(settingsPath));
            }
            else
            {
                _deviceSettings = new DeviceSettingsDTO
                {
                    adsBreakPlaylist = false,
                    adsStackInBlocks = false,
                    playlisIstUsingTimeZones = false,
                    playlistIsDynamic = false
                };
            }
        }

        #endregion
        #endregion
        #region Helpers and privates
        /// <summary>
        /// The label names the action the button would take, so Playing shows "Pause" and Paused
        /// shows "Play".
        /// </summary>
        public string PlayButtonMessage
        {
            get
            {
                switch (Status)
                {
                    case SongStatus.Stopped: return "Stopped";
                    case SongStatus.Playing: return "Pause";
                    case SongStatus.Paused: return "Play";

                    default: return null;
                }
            }
        }

        private CroppedBitmap PlayStateBitmap { get; set; }
        private CroppedBitmap PauseStateBitmap { get; set; }
        private CroppedBitmap StopStateBitmap { get; set; }

        private static BitmapImage PlayerControlsSourceImage { get; set; }


        /// <summary>
        /// Returns the stop bitmap when Stopped and the pause bitmap when Paused; Playing and any
        /// other state return null.
        /// </summary>
        public ImageSource PlayButtonImage
        {
            get
            {
                switch (Status)
                {
                    case SongStatus.Stopped: return StopStateBitmap;
                    case SongStatus.Paused: return PauseStateBitmap;

                    default: return null;
                }
            }
        }

        private void Initialize()
        {
            // The sync task runs on the thread pool concurrently with the loading below and is not
            // awaited.
            Task.Run(() => new SyncManager().Run());
            // Settings must load first, because LoadTrackList reads playlistIsDynamic from
            // _deviceSettings.
            LoadSettings();
            LoadTrackList();
            // The field is set directly, so no change notification is raised for AppVersion here.
            _appVer = "v." + VersionManager.GetCurrentVersion();

            // Blocks, retrying every 200 ms, until the Tracks folder yields at least one track.
            while (_trackList.Count == 0)
            {
                LoadTrackList();
                Thread.Sleep(200);
            }

            LoadAdList();

            adsListTimer.Interval = 530000;//8 min and 50 sec
            adsListTimer.Start();
            adsListTimer.Elapsed += AdsListTimer_Elapsed;
            adsTimer.Interval = 60000;
            adsTimer.Start();
            adsTimer.Elapsed += AdsTimer_Elapsed;
            // Loops until ChooseTrack yields a file that exists and is at least 102400 bytes (100
            // KiB). After as many tries as there are tracks, or more than 100, the list is
            // reloaded, and load errors are swallowed so the loop keeps going.
            bool fileUnusable = true;
            int triesRead = 0;
            while (fileUnusable)
            {
                TrackApiVM selectedTrack = ChooseTrack();
                triesRead++;
                if (triesRead >= _trackList.Count || triesRead > 100)
                {
                    try
                    {
                        LoadTrackList();
                        triesRead = 0;
                    }
                    catch (Exception)
                    {
                        // Ignore
                    }

                }


                var filePath = Path.Combine(_rootPath, DEFAULT_DIR, selectedTrack.FileName);

                FileInfo fi = new FileInfo(filePath);

                fileUnusable = !File.Exists(filePath) || fi.Length < 102400;
            }

            // From here, MediaEnded chains playback from one item to the next.
            Player.MediaEnded += Player_MediaEnded;
        }

        private void Player_MediaEnded(object sender, EventArgs e)
        {
            // Settings are reread before queueing, since QueueAds and the ad branch below depend
            // on adsBreakPlaylist and adsStackInBlocks.
            LoadSettings();
            QueueAds();

            bool fileUnusable = true;
            string filePath = string.Empty;
            int triesRead = 0;
            // Stopped makes the final Play call open the new file instead of toggling pause.
            Status = SongStatus.Stopped;

            bool playEncryptedFiles = true;

            while (fileUnusable)
            {
                // Queued ads take precedence over music. When ads do not stack in blocks, the rest
                // of the block is discarded, so at most one ad plays between tracks.
                if (_adsBlock.Count > 0)
                {
                    _adsBlock.Shuffle();
                    ClientPlaylistAdVM adToPlay = _adsBlock[0];
                    filePath = Path.Combine(_rootPath, DEFAULT_ADS_DIR, adToPlay.FileName);
                    _adsPlayedLast60min.Add(adToPlay);
                    _adsBlock.RemoveAt(0);
                    if (!_deviceSettings.adsStackInBlocks)
                    {
                        _adsBlock.Clear();
                    }
                    // Ads are plain files, so Play skips decryption and AddToHistory for them.
                    playEncryptedFiles = false;
                }
                else
                {
                    // Set again, since an earlier pass may have chosen an ad whose file was unusable.
                    playEncryptedFiles = true;
                    triesRead++;
                    TrackApiVM trackApi = ChooseTrack();
                    var now = DateTime.Now;
                    var timeAnHourAgo = DateTime.Now.AddHours(-1);

                    // The song must not be played in the last hour. After 100 picks that all
                    // were, as when every track has played within the hour, the last one is kept.
                    int recentPicks = 0;
                    while (trackApi.LastPlayed.HasValue && trackApi.LastPlayed.Value > timeAnHourAgo && ++recentPicks < 100)
                    {
                        trackApi = ChooseTrack();
                        Thread.Sleep(30); // The processor must be able to rest
                        now = DateTime.Now;
                        timeAnHourAgo = DateTime.Now.AddHours(-1);
                    }

                    filePath = Path.Combine(_rootPath, DEFAULT_DIR, trackApi.FileName);
                    // LastPlayed is stamped before the file is checked, so an unusable pick is
                    // also treated as recently played.
                    trackApi.LastPlayed = now;
                    // Too many unusable picks trigger a reload of both tracks and ads, since files
                    // on disk may have changed.
                    if (triesRead > _trackList.Count || triesRead > 100)
                    {
                        LoadTrackList();
                        LoadAdList();
                        triesRead = 0;
                    }
                }

                FileInfo fi = new FileInfo(filePath);
                // A missing file or one under 100 KiB sends the loop round again.
                fileUnusable = !File.Exists(filePath) || fi.Length < 102400;

                // Clearing forward history here makes the coming Play append the new track at the
                // end.
                RenewHistory();
            }

            CurrentSong = new Song { Name = Path.GetFileName(filePath), FilePath = filePath };
            Play(filePath, playEncryptedFiles);
        }

        /// <summary>
        /// System.Timers events run on a thread-pool thread; BreakForAd marshals player work to the
        /// dispatcher.
        /// </summary>
        private void AdsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            BreakForAd();
        }

        private void AdsListTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            LoadAdList();
        }

        #region Notifications
        /// <summary>
        /// Null property names are ignored, and nothing is raised when there are no subscribers.
        /// </summary>
        public void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                if (property != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(property));
                }
            }
        }
        #endregion
        #region Plays ads if necessary
        /// <summary>
        /// Lifted comparisons with a null date are false, so an ad missing either date is never in
        /// period. With start on the 1st and end on the 10th, a call on the 5th returns true; an
        /// end date at midnight excludes that whole day.
        /// </summary>
        private bool AdIsInPeriod(DateTime? stDate, DateTime? endDate)
        {
            DateTime now = DateTime.Now;
            return now >= stDate ? now <= endDate : false;
        }

        /// <summary>
        /// The mask uses bit 0 for Monday up to bit 6 for Sunday. On Wednesday (DayOfWeek 3), today
        /// is 2 and the bit is 4, so a weekday mask of 31 matches and a weekend mask of 96 does
        /// not.
        /// </summary>
        private bool AdForToday(DayOfWeek dow, int adDOW)
        {
            int today = (int)dow - 1;

            if (today < 0)//Sunday DayOfWeek.Sunday = 0; but server has to convert 0 to 64;
            {
                today = 6;
            }

            return ((Convert.ToInt32(Math.Pow(2, today)) & adDOW) > 0);
        }

        private void LoadAdList()
        {
            // Stopping and restarting the timer around the load puts the next automatic reload a
            // full interval after this one.
            adsListTimer.Stop();
            _adsList = GetAds();          
            adsListTimer.Start();
        }

        private void QueueAds()
        {
            // Intervals are checked only when a track ends, so an ad becomes due at the first
            // track end after its interval passes. If timer15 was reset at 10:00, a call at
            // 10:14:59 is not due, while one at 10:15:30 is due and resets timer15 to 10:15:30.
            DateTime tn = DateTime.Now;

            bool mnt6 = (tn - timer6).TotalSeconds >= 360;
            bool mnt15 = (tn - timer15).TotalSeconds >= 900;
            bool mnt30 = (tn - timer30).TotalSeconds >= 1800;
            bool mnt60 = (tn - timer60).TotalSeconds >= 3600;

            DayOfWeek tdow = DateTime.Now.DayOfWeek;

            foreach (var ad in _adsList)
            {
                // An ad without a day mask gets today's bit, as AdForToday maps the days.
                if (ad.DaysOfWeek <= 0) { ad.DaysOfWeek = 1 << (((int)tdow + 6) % 7); }
                // && binds tighter than ||, so each interval value is paired only with its own due
                // flag.
                if (ad.RepeatInterval == 6 && mnt6 || ad.RepeatInterval == 15 && mnt15 || ad.RepeatInterval == 30 && mnt30 || ad.RepeatInterval == 60 && mnt60)
                {
                    if (!_adsBlock.Contains(ad) && AdIsInPeriod(ad.StDateDt, ad.EndDateDt) && AdForToday(tdow, ad.DaysOfWeek))
                    {
                        // Here mnt6 is already true, so a 6-minute ad is skipped exactly when it
                        // is already in _adsPlayedLast60min.
                        if (ad.RepeatInterval == 6 && !(mnt6 && !_adsPlayedLast60min.Contains(ad)))
                        {
                            continue;
                        }
                        _adsBlock.Add(ad);
                    }
                }
                else
                {
                    // Fixed-time ads go through this queue only when they do not break the
                    // playlist; otherwise BreakForAd handles them. A null RepeatInterval does not
                    // equal 0 here, while BreakForAd treats null as 0.
                    if (!_deviceSettings.adsBreakPlaylist)
                    {
                        if (ad.RepeatInterval == 0)
                        {
                            if (ad.SpecifficTime != null)
                            {
                                // The ad qualifies at a track end within six minutes after its set
                                // time, with both bounds exclusive; for 14:00, a track ending at
                                // 14:03 queues it.
                                DateTime ds = new DateTime(tn.Year, tn.Month, tn.Day, ad.SpecifficTime.Value.Hour, ad.SpecifficTime.Value.Minute, 0);
                                DateTime de = ds.AddSeconds(360);
                                if (tn > ds && tn < de)
                                {
                                    // If the song has been used yesterday the song is eligable for today
                                    if (ad.LastPlayed == null || tn.Date != ad.LastPlayed.Value.Date)
                                    {
                                        // LastPlayed is stamped before the period and day checks,
                                        // so an ad that fails them is still marked as handled for
                                        // today.
                                        ad.LastPlayed = tn;
                                        if (!_adsBlock.Contains(ad) && AdIsInPeriod(ad.StDateDt, ad.EndDateDt) && AdForToday(tdow, ad.DaysOfWeek))
                                        {
                                            _adsBlock.Add(ad);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Only the due intervals restart their count, even if no ad was queued for them.
            if (mnt6) { timer6 = DateTime.Now; }
            if (mnt15) { timer15 = DateTime.Now; }
            if (mnt30) { timer30 = DateTime.Now; }
            if (mnt60) { timer60 = DateTime.Now; }
        }

        private void BreakForAd()
        {
            // Stop then Start restarts the interval, so the next tick comes 60 seconds after this
            // one.
            adsTimer.Stop();
            adsTimer.Start();

            // Time specific
            if (_deviceSettings.adsBreakPlaylist)
            {
                DateTime tn = DateTime.Now;
                foreach (var ad in _adsList)
                {
                    if ((ad.RepeatInterval ?? 0) == 0)
                    {
                        if (ad.SpecifficTime != null)
                        {
                            // The ad fires when its set time lies within the last 90 seconds. A
                            // 60-second tick therefore sees each set time at least once; for
                            // 14:00, a tick at 14:00:40 fires it, and at 14:01:40 the set time is
                            // older than the cutoff.
                            DateTime ds = new DateTime(tn.Year, tn.Month, tn.Day, ad.SpecifficTime.Value.Hour, ad.SpecifficTime.Value.Minute, 0);
                            DateTime de = tn.AddSeconds(-90);//A play of average duration 240000(4 min) must start in less than 90 seco after the actual job we don't want it to be played more thatn 1 per day
                            if (tn > ds && ds > de)
                            {
                                if (ad.LastPlayed == null || tn.Date != ad.LastPlayed.Value.Date)
                                {
                                    ad.LastPlayed = de;
                                    DayOfWeek tdow = DateTime.Now.DayOfWeek;
                                    if (ad.DaysOfWeek <= 0) { ad.DaysOfWeek = 1 << (((int)tdow + 6) % 7); }
                                    if (AdIsInPeriod(ad.StDateDt, ad.EndDateDt) && AdForToday(tdow, ad.DaysOfWeek))
                                    {
                                        // Restarting adsListTimer pushes the next ad list reload a
                                        // full 530 s away.
                                        adsListTimer.Stop();
                                        adsListTimer.Start();
                                        // Player is owned by the UI thread, so the interruption
                                        // runs through the dispatcher. The interrupted track is
                                        // not resumed; when the ad ends, MediaEnded chooses the
                                        // next item.
                                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            Player.Stop();
                                            Status = SongStatus.Stopped;
                                            CurrentSong = new Song { Name = ad.FileName, FilePath = ad.FileName };
                                            Play(Path.Combine(_rootPath, DEFAULT_ADS_DIR, ad.FileName), false);
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The whole file is read into memory and decrypted with CryptDecrypt using the fixed key
        /// and IV bytes; File.WriteAllBytes overwrites any existing file at newFilePath.
        /// </summary>
        private void decryptTrack(string filePath, string newFilePath)
        {
            byte[] decryptedFile = CryptDecrypt.DecryptFromBytes(File.ReadAllBytes(filePath), Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_"), Encoding.UTF8.GetBytes("IV_PLACEHOLDER__"));
            File.WriteAllBytes(newFilePath, decryptedFile);
        }

        /// <summary>
        /// A missing ads file yields an empty list, which then replaces _adsList.
        /// </summary>
        private List<ClientPlaylistAdVM> GetAds()
        {
            List<ClientPlaylistAdVM> adList = new List<ClientPlaylistAdVM>();
            string filePath = Path.Combine(_rootPath, ADS_FILE);
            if (File.Exists(filePath))
            {
                adList = JsonConvert.DeserializeObject<List<ClientPlaylistAdVM>>(File.ReadAllText(filePath));
            }
            return adList;
        }
        #endregion
        #endregion
    }
}
