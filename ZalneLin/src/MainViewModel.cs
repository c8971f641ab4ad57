/*
 * Holds the launcher page's state and drives its work: news, server status, checking and
 * installing the game, updating the launcher itself, and starting the game. Every displayed value
 * is a property that raises PropertyChanged through Set or Changed. CheckAndUpdateAsync fetches
 * the manifest, may hand off to a launcher update, plans and installs game files, and reports
 * progress through the two ShowProgress overloads. The shared _busy flag, set by SetBusy, blocks
 * re-entry, folder changes and game start while work runs. UpdateStartButton then recomputes the
 * single start button and its _startAction, which PressStartAsync follows.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using ZalneLin.Core;

namespace ZalneLin;

/// <summary>The launcher's whole state: what the page shows and its start button.</summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Used to upper-case news titles (so 'i' becomes 'İ'), to format dates and to format the
    /// player count.
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Read from the application resources when the type is initialised, so Application.Current
    /// must exist and hold a "TextBrush" resource before this class is first used.
    /// </summary>
    private static readonly Brush NormalBrush = (Brush)Application.Current.Resources["TextBrush"];
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x9A, 0x7A));

    /// <summary>
    /// Shared by both the game installer and the launcher self-update, so both download through the
    /// same client.
    /// </summary>
    private readonly LauncherClient _client;
    private readonly Downloader _downloader;
    private readonly string _settingsPath;
    private readonly FeedCache _cache;
    /// <summary>
    /// Replaced whole with `with` copies whenever a setting changes, then written to _settingsPath.
    /// </summary>
    private LauncherSettings _settings;
    /// <summary>
    /// Null until the first successful manifest fetch; once set, it stays set through later failed
    /// checks.
    /// </summary>
    private GameManifest? _manifest;
    /// <summary>
    /// Guards CheckAndUpdateAsync, StartGame and ChangeInstallDir against running during a check or
    /// download.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Total size shown next to the progress fraction; it is zero whenever no download size is
    /// known.
    /// </summary>
    private long _downloadBytes;
    /// <summary>
    /// The running game, or null; the Exited handler clears it.
    /// </summary>
    private Process? _game;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? RestartRequested;
    public event Action<OnGameStart>? GameStarted;
    public event Action? GameExited;

    /// <summary>
    /// Loads settings at once, and RefreshInstalled sets the start button from what is already on
    /// disk before any network call.
    /// </summary>
    public MainViewModel(LauncherClient client, string settingsPath, Version launcherVersion,
                         FeedCache? cache = null)
    {
        _client = client;
        _downloader = new Downloader(client.Http, UrlPolicy.Galdetra, null);
        _settingsPath = settingsPath;
        // Falls back to FeedCache.Default when no cache is given.
        _cache = cache ?? FeedCache.Default;
        _settings = LauncherSettings.Load(settingsPath);
        LauncherVersion = launcherVersion;
        RefreshInstalled();
    }

    public Version LauncherVersion { get; }
    public string LauncherVersionText => Core.LauncherVersion.Format(LauncherVersion);

    /// <summary>
    /// Built anew on every access from the current InstallDir, so after ChangeInstallDir each later
    /// call works on the new folder.
    /// </summary>
    private GameInstaller Installer => new(_settings.InstallDir, _downloader);

    /// <summary>
    /// Recorded by ShowNews; CheckAndUpdateAsync only puts release notes in the list while this is
    /// still None.
    /// </summary>
    private NewsOrigin _newsOrigin = NewsOrigin.None;

    private IReadOnlyList<NewsCard> _news = Array.Empty<NewsCard>();
    public IReadOnlyList<NewsCard> News { get => _news; private set => Set(ref _news, value); }

    private string _newsNote = "Haberler yükleniyor…";
    public string NewsNote { get => _newsNote; private set => Set(ref _newsNote, value); }

    private IReadOnlyList<ServerLine> _servers = Array.Empty<ServerLine>();
    public IReadOnlyList<ServerLine> Servers { get => _servers; private set => Set(ref _servers, value); }

    private string _players = "–";
    public string PlayersText { get => _players; private set => Set(ref _players, value); }

    private string _caravan = "Sunucu durumu alınıyor…";
    public string CaravanText { get => _caravan; private set => Set(ref _caravan, value); }

    private string _installed = "—";
    public string InstalledVersion
    {
        get => _installed;
        private set => Set(ref _installed, value);
    }

    private string _latest = "…";
    public string LatestVersion { get => _latest; private set => Set(ref _latest, value); }

    private string _latestDate = "…";
    public string LatestDate { get => _latestDate; private set => Set(ref _latestDate, value); }

    private string _status = "Güncelleme denetleniyor…";
    public string StatusText { get => _status; private set => Set(ref _status, value); }

    private Brush _statusBrush = NormalBrush;
    public Brush StatusBrush { get => _statusBrush; private set => Set(ref _statusBrush, value); }

    private string _currentFile = "";
    public string CurrentFileText { get => _currentFile; private set => Set(ref _currentFile, value); }

    private string _progress = "";
    public string ProgressText { get => _progress; private set => Set(ref _progress, value); }

    private string _speed = "";
    public string SpeedText { get => _speed; private set => Set(ref _speed, value); }

    private double _total;
    public double TotalPercent { get => _total; private set => Set(ref _total, value); }

    private string _startLabel = "BEKLE";
    public string StartLabel { get => _startLabel; private set => Set(ref _startLabel, value); }

    private string _startSub = "Denetleniyor";
    public string StartSubLabel { get => _startSub; private set => Set(ref _startSub, value); }

    private bool _startEnabled;
    public bool StartEnabled { get => _startEnabled; private set => Set(ref _startEnabled, value); }

    /// <summary>
    /// Starts false and first becomes true when a check ends in SetBusy(false), or when ShowDemo
    /// runs.
    /// </summary>
    private bool _idle;
    /// <summary>True when no check or download is running; the footer's settings controls are only usable then.</summary>
    public bool Idle { get => _idle; private set => Set(ref _idle, value); }

    /// <summary>Mid-bar text: "Sürüm v0.67" once the game is installed, "Başlatıcı" before that.</summary>
    public string VersionText => InstalledVersion.StartsWith('v') ? "Sürüm " + InstalledVersion : "Başlatıcı " + LauncherVersionText;

    public string InstallDir => _settings.InstallDir;

    /// <summary>The Play button's meaning. Derived from state, never from button text.</summary>
    private StartAction _startAction = StartAction.None;

    /// <summary>What happens after the game starts: one of the two options from the settings
    /// page, applied to the running game.</summary>
    public bool CloseOnStart
    {
        // Any value other than Close reads as false.
        get => _settings.OnGameStart == OnGameStart.Close;
        set
        {
            // Turning the option off stores Minimize. The setting is saved and the change is
            // raised even when the value is unchanged.
            _settings = _settings with { OnGameStart = value ? OnGameStart.Close : OnGameStart.Minimize };
            SaveSettings();
            Changed(nameof(CloseOnStart));
        }
    }

    public async Task LoadNewsAsync(CancellationToken cancel)
    {
        // Stays null when the request fails, which tells Pick that no fresh posts arrived.
        IReadOnlyList<NewsItem>? online = null;
        try
        {
            string json = await _client.GetNewsJsonAsync(Endpoints.News, cancel);
            // Keeps at most Feeds.NewsShown posts that pass the URL policy.
            online = Feeds.ParseNews(json, UrlPolicy.Galdetra, Feeds.NewsShown);
            if (online.Count > 0)
            {
                // Only a reply that produced at least one post is written to the cache, so an
                // empty feed is never saved there.
                _cache.SaveNews(json);
            }
        }
        catch (Exception ex) when (ex is UpdateException or OperationCanceledException or IOException)
        {
            // No/explicit-empty feed → cached posts → release notes → none.
        }

        // Prefers notes from the manifest loaded in this session; before any fetch it falls back
        // to notes cached by an earlier check.
        NewsItem? notes = _manifest is { } m
            ? Feeds.FromReleaseNotes(m.Version.ToString(), m.PublishedAt, m.Notes)
            : _cache.LoadNotes();

        // The cache is read only when no online posts came back, and Pick returns both the chosen
        // list and its origin.
        var (items, origin) = Feeds.Pick(online, online is { Count: > 0 } ? null : _cache.LoadNews(UrlPolicy.Galdetra), notes);
        ShowNews(items, origin);
    }

    /// <summary>Puts the given posts in the list and says where they came from.</summary>
    public void ShowNews(IReadOnlyList<NewsItem> items, NewsOrigin origin)
    {
        _newsOrigin = origin;
        // Builds one card per post. The title is upper-cased in Turkish, and then the regex lowers
        // a word-initial "V" that comes before a digit: "v0.68: lonca" becomes "V0.68: LONCA" and
        // then "v0.68: LONCA". Bullet points fall back to the summary as a single point, and to
        // nothing when both are empty.
        News = items.Select((item, i) => new NewsCard(
            Regex.Replace(item.Title.ToUpper(Turkish), @"\bV(?=\d)", "v"),
            item.Title,
            item.ShortDateText,
            item.DateText,
            item.Category,
            item.Points.Count > 0 ? item.Points
                : item.Summary.Length > 0 ? [item.Summary]
                : Array.Empty<string>(),
            Art.NewsThumbnail(i),
            item.Url)).ToList();
        // Online posts, and any other origin not listed, get an empty note.
        NewsNote = origin switch
        {
            NewsOrigin.Cache => "Site şu an yanıt vermiyor; son kaydedilen haberler.",
            NewsOrigin.ManifestNotes => "Site şu an yanıt vermiyor; son sürümün notları.",
            NewsOrigin.None => "Haberler şu an alınamadı. Geliştirici notları oyunsitesi.example/haberler sayfasında.",
            _ => "",
        };
    }

    public async Task RefreshStatusAsync(CancellationToken cancel)
    {
        try
        {
            ShowServers(await _client.GetServersAsync(Endpoints.Status, cancel));
        }
        catch (Exception ex) when (ex is UpdateException or OperationCanceledException or IOException)
        {
            // A failed or cancelled request shows an empty list, which ShowServers renders as one
            // unknown-server line.
            ShowServers(Array.Empty<ServerRow>());
        }
    }

    public void ShowServers(IReadOnlyList<ServerRow> rows)
    {
        // Looked up in the application resources on every call, so both brushes must be defined
        // there.
        var online = (Brush)Application.Current.Resources["OnlineBrush"];
        var offline = (Brush)Application.Current.Resources["OfflineBrush"];

        // An empty list becomes a single placeholder line, so the panel is never blank.
        Servers = rows.Count == 0
            ? [new ServerLine("SUNUCU", "BİLİNMİYOR", offline)]
            : rows.Select(r => new ServerLine(
                Feeds.InstanceLabel(r.Instance),
                r.Online ? "ÇEVRİMİÇİ" : "ÇEVRİMDIŞI",
                r.Online ? online : offline)).ToList();

        // Players and phase come only from the row whose Instance is "test"; other rows appear
        // only in the list. If that row is missing or offline, the page shows "–" and the
        // closed-server text. With the demo rows, "test" online with 14 players gives "14".
        var game = rows.FirstOrDefault(r => r.Instance == "test");
        PlayersText = game is { Online: true } g ? g.Players.ToString(Turkish) : "–";
        CaravanText = game is { Online: true } ? Feeds.PhaseText(game.Phase) : "Sunucu kapalı";
    }

    public async Task CheckAndUpdateAsync(bool deep, CancellationToken cancel)
    {
        // A second call while one is running returns at once. It does not wait for the running
        // check.
        if (_busy)
        {
            return;
        }

        // Disables the button and clears _startAction, so presses do nothing until the finally
        // block runs.
        SetBusy(true, label: "BEKLE", sub: "Denetleniyor");
        StatusBrush = NormalBrush;
        try
        {
            StatusText = "Güncelleme denetleniyor…";
            CurrentFileText = ProgressText = SpeedText = "";

            var manifest = await _client.GetManifestAsync(Endpoints.Manifest, cancel);
            // Stored before anything else can fail, so UpdateStartButton can compare against it
            // and the error path keeps the shown version.
            _manifest = manifest;
            // Saved so that LoadNewsAsync has release notes to fall back on when offline.
            _cache.SaveNotes(manifest);
            LatestVersion = manifest.Version.ToString();
            // An unpublished date shows as "—".
            LatestDate = manifest.PublishedAt?.ToLocalTime().ToString("d MMMM yyyy", Turkish) ?? "—";
            // Fills an empty news panel with the new release notes, and never replaces posts that
            // are already shown.
            if (_newsOrigin == NewsOrigin.None)
            {
                var fresh = Feeds.FromReleaseNotes(manifest.Version.ToString(), manifest.PublishedAt, manifest.Notes);
                if (fresh is not null)
                {
                    ShowNews([fresh], NewsOrigin.ManifestNotes);
                }
            }

            // Available tries a launcher update and continues with the game update if it fails.
            // Blocked stops the check with a message shown in the status. Any other decision goes
            // straight to the game check.
            switch (SelfUpdater.Decide(LauncherVersion, manifest))
            {
                case SelfUpdateDecision.Available:
                    if (await TryUpdateSelfAsync(manifest.Launcher, cancel))
                    {
                        // The finally block still runs here, so busy is cleared on this path too.
                        return; // The replacement has been started; this copy exits.
                    }
                    break;
                case SelfUpdateDecision.Blocked:
                    throw new UpdateException("Bu başlatıcı çok eski. İndirme sayfasından yenisini kur.");
            }

            var installer = Installer;
            if (deep)
            {
                StatusText = "Dosyalar doğrulanıyor…";
            }

            // Reset so that a size left over from a launcher update does not appear in the
            // file-check progress.
            _downloadBytes = 0;
            var plan = await installer.PlanAsync(manifest, deep,
                new Progress<(int Done, int Total)>(p =>
                {
                    // Progress is shown only for a deep check. Math.Max keeps a zero Total from
                    // dividing by zero: 0 of 0 gives 0/1, which is 0.
                    if (deep)
                    {
                        ShowProgress(p.Done / (double)Math.Max(1, p.Total));
                    }
                }), cancel);

            if (!plan.NothingToDo)
            {
                _downloadBytes = plan.DownloadBytes;
                // Read before InstallAsync, so it tells a first install (nothing installed yet)
                // from an update.
                bool installing = installer.Installed is null;
                SetBusy(true, label: installing ? "İNDİRİLİYOR" : "GÜNCELLENİYOR", sub: "Lütfen bekle");
                StatusText = installing
                    ? $"Oyun indiriliyor: GALDETRA {manifest.Version}"
                    : $"Güncelleme indiriliyor: {manifest.Version}";

                await installer.InstallAsync(plan, new Progress<UpdateProgress>(ShowProgress), cancel);
            }

            // Reads the version that is now on disk, so the button can switch to play.
            RefreshInstalled();
            CurrentFileText = ProgressText = SpeedText = "";
            _downloadBytes = 0;
            // Fills the bar and shows the final size text, because _downloadBytes was just
            // cleared.
            ShowProgress(1);
            StatusText = deep ? "Bütün dosyalar doğrulandı" : $"Oyun güncel: {manifest.Version}";
        }
        catch (Exception ex) when (ex is UpdateException or ManifestException or IOException or UnauthorizedAccessException)
        {
            StatusBrush = ErrorBrush;
            // A manifest error gets a generic retry message, UpdateException messages are shown as
            // they are, and file-system errors get a write-failure prefix.
            StatusText = ex switch
            {
                ManifestException => "Güncelleme bilgisi okunamadı; biraz sonra tekrar dene.",
                UpdateException => ex.Message,
                _ => "Dosyalar yazılamadı: " + ex.Message,
            };
            SpeedText = "";
            // Clears the version fields only if no manifest was ever fetched; otherwise the last
            // known release stays on screen.
            if (_manifest is null)
            {
                LatestVersion = LatestDate = "—";
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not an error, so the status brush stays normal.
            StatusText = "Güncelleme durduruldu.";
        }
        finally
        {
            // Runs on every path, including the self-update return, so busy is always cleared and
            // the button is recomputed.
            RefreshInstalled();
            SetBusy(false);
        }
    }

    /// <summary>Replaces this launcher with a published one. Only launchers that can restart
    /// themselves do; anything else keeps the version it has.</summary>
    private async Task<bool> TryUpdateSelfAsync(LauncherRelease release, CancellationToken cancel)
    {
        string? exe = Environment.ProcessPath;
        // Only a process started from its own .exe can be replaced; a null path, a non-exe host,
        // or dotnet.exe itself skips the update.
        if (exe is null || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(exe).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            return false; // `dotnet run` has nothing of its own to replace.
        }

        try
        {
            StatusText = "Başlatıcı güncelleniyor: " + Core.LauncherVersion.Format(release.Version);
            // Gives the progress text the size of the launcher file.
            _downloadBytes = release.File.DownloadSize;
            await SelfUpdater.ApplyAsync(release, exe, _downloader,
                new Progress<long>(bytes => ShowProgress(bytes / (double)Math.Max(1, release.File.DownloadSize))),
                cancel);
            // The subscriber carries out the restart; returning true stops the game check that
            // called this.
            RestartRequested?.Invoke();
            return true;
        }
        catch (Exception ex) when (ex is UpdateException or IOException or UnauthorizedAccessException)
        {
            // Download or write failures keep the current launcher and let the game check go on.
            StatusText = "Başlatıcı güncellenemedi (" + ex.Message + "); eski sürümle devam ediliyor.";
            return false;
        }
    }

    private void ShowProgress(UpdateProgress progress)
    {
        // Shows the stage name when no single file is being downloaded.
        CurrentFileText = progress.CurrentFile is null
            ? progress.Stage
            : "Şu an indirilen: " + progress.CurrentFile;
        SpeedText = Core.Formatting.Speed(progress.BytesPerSecond);
        ShowProgress(progress.TotalFraction);
    }

    private void ShowProgress(double total)
    {
        // Out-of-range fractions are clamped: 1.2 shows as 100 and -0.1 as 0.
        total = Math.Clamp(total, 0, 1);
        TotalPercent = total * 100;
        ProgressText = Core.Formatting.Progress(total, _downloadBytes);
    }

    public async Task PressStartAsync(CancellationToken cancel)
    {
        // A None action, whether busy, game running or demo, makes the press do nothing.
        switch (_startAction)
        {
            case StartAction.Play:
                StartGame();
                break;
            case StartAction.Update:
                await CheckAndUpdateAsync(false, cancel);
                break;
        }
    }

    private void StartGame()
    {
        var installer = Installer;
        // Refuses to start when the game file is missing, a check is running, or a launched game
        // is still running.
        if (!File.Exists(installer.GameExe) || _busy || _game is { HasExited: false })
        {
            return;
        }

        try
        {
            // Started directly, not through the shell, and in the game folder so it finds its own
            // files.
            _game = Process.Start(new ProcessStartInfo(installer.GameExe)
            {
                WorkingDirectory = installer.GameDir,
                UseShellExecute = false,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            StatusBrush = ErrorBrush;
            StatusText = "Oyun açılamadı: " + ex.Message;
            return;
        }

        // Process.Start can return null without throwing; nothing is then tracked.
        if (_game is null)
        {
            return;
        }

        // Required for the Exited event to be raised at all.
        _game.EnableRaisingEvents = true;
        _game.Exited += (sender, _) =>
        {
            // Exited is not raised on the UI thread. Invoke moves the state change onto the
            // dispatcher and waits, so disposal follows the button update.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _game = null;
                UpdateStartButton();
                GameExited?.Invoke();
            });
            // Released here rather than on the UI thread: Process holds its own lock while it
            // raises Exited, and Dispose takes the same lock.
            ((Process)sender!).Dispose();
        };
        // The button now shows the in-game state and is disabled.
        UpdateStartButton();
        // Passes the stored close-or-minimize choice; the subscriber applies it.
        GameStarted?.Invoke(_settings.OnGameStart);
    }

    /// <summary>Change the install folder from the settings page. Unless the chosen folder is
    /// already called `GALDETRA`, the game goes into a `GALDETRA` folder inside it.</summary>
    public bool ChangeInstallDir(string folder)
    {
        // Refused while busy, so a running install keeps its target folder.
        if (!LauncherSettings.IsUsableFolder(folder) || _busy)
        {
            return false;
        }

        string full = Path.GetFullPath(folder);
        // TrimEnd drops a trailing backslash so "D:\Games\GALDETRA\" is still recognised;
        // "D:\Games" becomes "D:\Games\GALDETRA".
        if (!Path.GetFileName(full.TrimEnd('\\')).Equals("GALDETRA", StringComparison.OrdinalIgnoreCase))
        {
            // "D:\Games" becomes "D:\Games\GALDETRA"; "D:\Games\galdetra" is kept, because the
            // comparison ignores case.
            full = Path.Combine(full, "GALDETRA");
        }

        _settings = _settings with { InstallDir = full };
        SaveSettings();
        Changed(nameof(InstallDir));
        // Re-reads the install state from the new folder, so the button may switch between
        // download and play.
        RefreshInstalled();
        return true;
    }

    private void SaveSettings()
    {
        try
        {
            // On failure the new settings stay in _settings for the rest of this run.
            _settings.Save(_settingsPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read-only folder is not worth an error dialog; the settings stay for this run.
            StatusText = "Ayarlar kaydedilemedi.";
        }
    }

    private void RefreshInstalled()
    {
        var installed = Installer.Installed;
        // Shown when nothing is installed in the current folder.
        InstalledVersion = installed?.Version.ToString() ?? "Yüklü değil";
        // VersionText has no setter, so its change must be raised by hand whenever
        // InstalledVersion changes.
        Changed(nameof(VersionText));
        UpdateStartButton();
    }

    private void SetBusy(bool busy, string? label = null, string? sub = null)
    {
        // Idle is always the opposite of _busy here.
        _busy = busy;
        Idle = !busy;
        if (busy)
        {
            StartLabel = label ?? "BEKLE";
            StartSubLabel = sub ?? "";
            StartEnabled = false;
            // Clearing the action makes a press during work do nothing, even if the button could
            // still be clicked.
            _startAction = StartAction.None;
        }
        else
        {
            // Leaving busy hands the button back to the state-based choice.
            UpdateStartButton();
        }
    }

    /// <summary>One button, one job: play, install, update, or wait — decided here, once, so
    /// the button can never point the wrong way.</summary>
    private void UpdateStartButton()
    {
        // While busy, SetBusy owns the button's label, sub-label and action.
        if (_busy)
        {
            return;
        }

        var installed = Installer.Installed;
        // A running game takes priority over install and update.
        if (_game is { HasExited: false })
        {
            StartLabel = "OYUNDA";
            StartSubLabel = "Oyun açık";
            StartEnabled = false;
            _startAction = StartAction.None;
        }
        else if (installed is null)
        {
            StartLabel = "İNDİR";
            StartSubLabel = "Oyunu kur";
            StartEnabled = true;
            _startAction = StartAction.Update;
        }
        else if (_manifest is not null && installed.Version != _manifest.Version)
        {
            StartLabel = "GÜNCELLE";
            StartSubLabel = "Yeni sürüm hazır";
            StartEnabled = true;
            _startAction = StartAction.Update;
        }
        else
        {
            StartLabel = "OYNA";
            StartSubLabel = "Sefere çık";
            StartEnabled = true;
            _startAction = StartAction.Play;
        }
    }

    /// <summary>Fills the page with sample content, either mid-download or ready to play.</summary>
    public void ShowDemo(bool downloading)
    {
        ShowNews(DemoNews, NewsOrigin.Online);
        // The "test" row drives the player count and phase; the "dev" row only appears in the
        // list.
        ShowServers(new[] { new ServerRow("test", true, 14, "travel"), new ServerRow("dev", true, 3, "lobby") });
        LatestVersion = "v0.69";
        LatestDate = "27 Ekim 2026";
        // Set by hand because SetBusy is not called here.
        Idle = true; // Not busy, so the path back to the normal state stays visible.
        if (downloading)
        {
            InstalledVersion = "v0.68";
            // Fed to the progress text together with the 0.78 fraction below.
            _downloadBytes = 5_153_960_755;
            StatusText = "Güncelleme indiriliyor: v0.69";
            CurrentFileText = "Şu an indirilen: GALDETRA.pck";
            SpeedText = Core.Formatting.Speed(13_002_342.4);
            ShowProgress(0.78);
            StartLabel = "GÜNCELLENİYOR";
            StartSubLabel = "Lütfen bekle";
            StartEnabled = false;
            // No action is set, so presses on the sample page do nothing.
            _startAction = StartAction.None;
        }
        else
        {
            InstalledVersion = "v0.69";
            _downloadBytes = 0;
            StatusText = "Oyun güncel: v0.69";
            SpeedText = CurrentFileText = "";
            ShowProgress(1);
            StartLabel = "OYNA";
            StartSubLabel = "Sefere çık";
            StartEnabled = true;
            // The play button is shown, but the action stays None, so PressStartAsync ignores
            // presses.
            _startAction = StartAction.None;
        }

        // InstalledVersion was set directly, so the derived VersionText must be raised here.
        Changed(nameof(VersionText));
    }

    /// <summary>
    /// Sample posts for ShowDemo only; each is built by its constructor, and the object initializer
    /// adds the bullet points.
    /// </summary>
    private static readonly IReadOnlyList<NewsItem> DemoNews =
    [
        new("v0-68", "Sürüm", "v0.68: lonca savaşı ve yeniden bağlanma düzeltmeleri", new(2026, 10, 26), "",
            Endpoints.NewsPage)
        {
            Points =
                [
                    "Lonca savaşında alan yetenekleri artık düşmana vuruyor; güvenli bölgeden dışarıya vurulamıyor.",
                    "Lonca bölgesinde bağlantın koparsa döndüğünde bölge ve NPC'ler yerinde.",
                    "Arabacı ücreti ödenirken oyundan çıkarsan ücret geri veriliyor.",
                ],
        },
        new("v0-67", "Sürüm", "v0.67: loncalar, pelerin ve film gibi grafik", new(2026, 10, 26), "",
            Endpoints.NewsPage)
        {
            Points =
                [
                    "Loncalar geldi: 20. seviyede 5.000 Akçe ile Çang'an'daki Lonca Başkanı'ndan kendi loncanı kur.",
                    "10. seviyede sırtına sade bir pelerin; lonca üyelerinde ortasında loncanın logosu.",
                ],
        },
        new("v0-66", "Sürüm", "v0.66: yeni karakterler, yetenek efektleri, yeni arayüz ve sesler", new(2026, 10, 26), "",
            Endpoints.NewsPage)
        {
            Points =
                [
                    "Kadın ve erkek karakterler tamamen yenilendi.",
                    "Her yeteneğin kendi efekti var.",
                ],
        },
        new("v0-65", "Sürüm", "v0.65: grup kur, şehirler arası yolculuk, yeni silahlar ve canavarlar", new(2026, 10, 26), "",
            Endpoints.NewsPage)
        {
            Points = ["Grup kur: bir oyuncuya bakıp U ile davet et."],
        },
        new("v0-64", "Sürüm", "v0.64: daha akıcı sunucu, güvenli hesaplar, yenilenmiş öğretici", new(2026, 10, 25), "",
            Endpoints.NewsPage)
        {
            Points = ["Sunucu daha akıcı; hesaplar daha güvenli; öğretici yenilendi."],
        },
    ];

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Skips the notification when the value is unchanged; CallerMemberName makes each property
        // setter raise its own name.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        Changed(name);
    }

    /// <summary>
    /// Also used directly for computed or settings-backed properties that have no backing field of
    /// their own.
    /// </summary>
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
