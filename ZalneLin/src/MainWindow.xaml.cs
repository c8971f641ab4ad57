/*
 * A window that hosts a MainViewModel and turns its events into window actions: restart, closing
 * or minimizing when a game starts, and restoring when it exits. It shrinks itself to fit small
 * work areas. On load it starts news, status and update work, and refreshes status every 60
 * seconds. One cancellation token, cancelled when the window closes, is shared by the view and by
 * every model call started here.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using ZalneLin.Core;
using IOPath = System.IO.Path;

namespace ZalneLin;

public partial class MainWindow : Window
{
    readonly MainViewModel _model;
    readonly CancellationTokenSource _closing = new();
    readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(60) };

    public MainWindow(MainViewModel model)
    {
        InitializeComponent();

        _model = model;
        DataContext = model;
        View.Cancel = _closing.Token;
        View.StartEmbers(true);

        Fill.Source = Art.Background;
        FitToScreen();

        model.RestartRequested += Restart;
        model.GameStarted += OnGameStarted;
        model.GameExited += () =>
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
                Activate();
            }
        };
        StateChanged += delegate { OnStateChanged(); };

        Loaded += OnLoaded;
        Closed += delegate { _closing.Cancel(); };

    }

    /// <summary>
    /// Shrinks the shell when the working area cannot hold it.
    /// Larger screens keep the design size.
    /// </summary>
    void FitToScreen()
    {
        var work = SystemParameters.WorkArea;
        // For a 1200x800 window on a 1280x680 work area, the limits are 1.003 and 0.799, so fit is
        // 0.799 and the window becomes about 959x639 with its aspect ratio kept. Any fit of 1 or
        // more leaves the size alone.
        var fit = Math.Min(1, Math.Min(work.Width * 0.94 / Width, work.Height * 0.94 / Height));
        // Written as a negation so that a NaN fit also returns early.
        if (!(fit < 1))
        {
            return;
        }
        // The minimums are clamped to the work area first, so the Max calls below cannot push the
        // window past the screen.
        MinWidth = Math.Min(MinWidth, work.Width);
        MinHeight = Math.Min(MinHeight, work.Height);
        Width = Math.Max(MinWidth, Width * fit);
        Height = Math.Max(MinHeight, Height * fit);
    }

    void OnStateChanged()
    {
        var maximized = WindowState == WindowState.Maximized;

        // A maximized window slides off-screen by the resize border, hiding
        // the window's own border. Pull the content back in by that amount.
        var b = SystemParameters.WindowResizeBorderThickness;
        Host.Margin = maximized
            ? new Thickness(b.Left + 4, b.Top + 4, b.Right + 4, b.Bottom + 4)
            : new Thickness(0);

        View.ShowMaximized(maximized);
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The tick handler is attached on load, so status polling begins only once the window is
        // shown.
        _statusTimer.Tick += async (_, _) => await _model.RefreshStatusAsync(_closing.Token);
        _statusTimer.Start();

        // These two calls are not awaited, so news and status load alongside the awaited update
        // check.
        _model.LoadNewsAsync(_closing.Token);
        _model.RefreshStatusAsync(_closing.Token);
        await _model.CheckAndUpdateAsync(deep: false, _closing.Token);
    }

    /// <summary>Starts a fresh copy before the process exits.</summary>
    void Restart()
    {
        var exe = Environment.ProcessPath;
        if (exe is not null)
        {
            // The new copy receives "--updated". Shutdown runs whether or not a process path was
            // found.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "--updated")
            {
                UseShellExecute = false,
            });
        }
        Application.Current.Shutdown();
    }

    void OnGameStarted(OnGameStart behaviour)
    {
        if (behaviour == OnGameStart.Close)
        {
            // Closing raises Closed, which cancels the shared token. The minimize branch is undone
            // by the GameExited handler.
            Close();
            return;
        }
        WindowState = WindowState.Minimized;
    }

}
