/*
 * Starts the launcher either as one interactive instance guarded by a named mutex, or as a
 * windowless render run that exits with code 0, or 1 after printing the error. Startup parses the
 * switches, reads its own version from the informational version attribute (0.0.0 if missing or
 * unparsable), and tidies up after a self-update. It then builds a MainViewModel whose HTTP client
 * carries that version. Only interactive runs create the mutex, which OnExit releases and
 * disposes.
 */
using System.Reflection;
using System.Windows;
using ZalneLin.Core;

namespace ZalneLin;

/// <summary>The launcher application: a single interactive instance, or an offscreen render run.</summary>
public partial class App : Application
{
    Mutex? _single;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LaunchOptions options = LaunchOptions.Parse(e.Args);
        if (!options.Offscreen)
        {
            _single = new Mutex(false, @"Local\GALDETRA.Launcher");
            bool acquired;
            // After an update relaunch it waits up to 15 seconds for the old instance to exit;
            // otherwise it gives up at once. An abandoned mutex still grants ownership, so it
            // counts as acquired.
            try { acquired = _single.WaitOne(options.Updated ? TimeSpan.FromSeconds(15) : TimeSpan.Zero); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) { Shutdown(); return; }
        }
        Version selfVersion = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion is { } informational
            && LauncherVersion.TryParse(informational, out Version parsedSelf)
                ? parsedSelf : new Version(0, 0, 0);
        string? exe = Environment.ProcessPath;
        if (exe is not null && !options.Offscreen)
        {
            SelfUpdater.CleanUp(exe);
            if (options.Updated) ShellIcons.Refresh(exe);
        }
        MainViewModel model = new(
            new LauncherClient(LauncherClient.CreateHttpClient(LauncherVersion.Format(selfVersion)), UrlPolicy.Galdetra),
            LauncherSettings.DefaultPath, selfVersion);

        if (options.Offscreen)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown; // the capture window opens/closes between steps
            int code = 0;
            try { await RenderAsync(model, options); }
            catch (Exception error) { Console.Error.WriteLine(error); code = 1; }
            Shutdown(code);
            return;
        }

        MainWindow = new MainWindow(model);
        MainWindow.Show();
    }

    /// <summary>
    /// The steps run in this order, and any mix of the three switches may run together in one call.
    /// </summary>
    static async Task RenderAsync(MainViewModel model, LaunchOptions options)
    {
        if (options.ArtDir is { } artDir)
            await Snapshots.ExportArtAsync(artDir);
        if (options.RenderDir is { } renderDir)
            await Snapshots.SaveAllAsync(model, renderDir);
        if (options.Screenshot is { } path)
        {
            if (options.Live)
            {
                using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(2)); // a stalled test render must not hang CI
                // Live mode fetches news and status at the same time before checking for updates.
                // Otherwise demo data with a download in progress is shown instead.
                await Task.WhenAll(model.LoadNewsAsync(timeout.Token), model.RefreshStatusAsync(timeout.Token));
                await model.CheckAndUpdateAsync(deep: false, timeout.Token);
            }
            else
                model.ShowDemo(downloading: true);
            await Snapshots.SaveViewAsync(model, options.Tab, path);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_single is not null)
        {
            // ReleaseMutex throws when this thread does not own the mutex, as when a second
            // instance shut down without acquiring it, so that case is ignored.
            try { _single.ReleaseMutex(); } catch (ApplicationException) { }
            _single.Dispose();
        }
        base.OnExit(e);
    }
}
