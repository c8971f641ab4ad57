/*
 * Code-behind for the launcher page. It turns title-bar and button events into window actions and
 * tab switches. Start, verify and folder changes go to the MainViewModel found in DataContext,
 * together with the externally set Cancel token. Every link goes through Open, which checks
 * Endpoints.MayOpen before handing the URI to the shell.
 */
using ZalneLin.Core;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;

namespace ZalneLin;

/// <summary>
/// Launcher ana sayfası.
/// </summary>
public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
        Backdrop.Source = Art.Background;
    }

    /// <summary>
    /// If this is never set, it stays the default token, which can never be cancelled.
    /// </summary>
    public CancellationToken Cancel { get; set; }

    /// <summary>
    /// This is null whenever DataContext is not a MainViewModel, and the model handlers then do
    /// nothing.
    /// </summary>
    private MainViewModel? Model => DataContext as MainViewModel;

    private Window? Host => Window.GetWindow(this);

    /// <summary>
    /// Uses a fixed 1280×778 size rather than the control's actual size. Each call adds another 46
    /// ellipses, because Fill never clears the canvas.
    /// </summary>
    public void StartEmbers(bool animate) => EmberField.Fill(Embers, 1280, 778, animate);

    public void ShowTab(LauncherTab tab)
    {
        var radio = tab switch
        {
            LauncherTab.Notes => NotesTabButton,
            LauncherTab.Settings => SettingsTabButton,
            _ => HomeTabButton,
        };
        radio.IsChecked = true;
        HomeTab.Visibility = tab == LauncherTab.Home ? Visibility.Visible : Visibility.Collapsed;
        NotesTab.Visibility = tab == LauncherTab.Notes ? Visibility.Visible : Visibility.Collapsed;
        SettingsTab.Visibility = tab == LauncherTab.Settings ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ShowMaximized(bool maximized)
    {
        MaximizeButton.Content = maximized ? "\uE923" : "\uE922";
        MaximizeButton.ToolTip = maximized ? "Önceki boyut" : "Büyüt";
    }

    private void OnTab(object sender, RoutedEventArgs e)
    {
        // Skips calls that arrive before the named tab panels exist, since ShowTab would otherwise
        // touch null fields.
        if (HomeTab is null)
            return;
        // A missing Tag or any unrecognised string falls back to Home.
        var tab = ((sender as FrameworkElement)?.Tag as string) switch
        {
            "notes" => LauncherTab.Notes,
            "settings" => LauncherTab.Settings,
            _ => LauncherTab.Home,
        };
        ShowTab(tab);
    }

    private void OnTitleBarDown(object sender, MouseButtonEventArgs e)
    {
        if (Host is not { } window)
            return;
        // Butonlara basmak, altındaki başlık çubuğunun pencere sürüklemesini başlatmasın.
        if (e.OriginalSource is DependencyObject source && FindParent<Button>(source) is not null)
            return;
        // A double-click toggles maximize instead of starting a drag.
        if (e.ClickCount == 2)
        {
            ToggleMaximized(window);
            return;
        }
        // DragMove requires the button to still be down. Maximized windows are not dragged.
        if (e.ButtonState == MouseButtonState.Pressed && window.WindowState == WindowState.Normal)
            window.DragMove();
    }

    private void OnMinimize(object sender, RoutedEventArgs e)
    {
        if (Host is { } window)
            window.WindowState = WindowState.Minimized;
    }

    private void OnMaximize(object sender, RoutedEventArgs e)
    {
        if (Host is { } window)
            ToggleMaximized(window);
    }

    private static void ToggleMaximized(Window window)
        => window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void OnClose(object sender, RoutedEventArgs e) => Host?.Close();

    private async void OnStart(object sender, RoutedEventArgs e)
    {
        if (Model is { } model)
            await model.PressStartAsync(Cancel);
    }

    private async void OnVerify(object sender, RoutedEventArgs e)
    {
        if (Model is not { } model)
            return;
        ShowTab(LauncherTab.Home);
        // Verify runs the check with deep set to true, while a folder change below uses false.
        await model.CheckAndUpdateAsync(deep: true, Cancel);
    }

    /// <summary>
    /// Oyun dosyalarının kurulacağı klasörü kullanıcıya seçtirir; geçerliyse dosyaları denetler.
    /// </summary>
    private async void OnChangeFolder(object sender, RoutedEventArgs e)
    {
        if (Model is not { } model)
            return;

        var dialog = new OpenFolderDialog
        {
            Title = "GALDETRA'nin kurulacağı klasörü seç",
            InitialDirectory = Directory.Exists(model.InstallDir) ? model.InstallDir : null,
        };
        // ShowDialog returns false or null when the user cancels, and both end the handler.
        if (dialog.ShowDialog(Host) != true)
            return;

        // If the model rejects the folder, a warning is shown and no check runs.
        if (!model.ChangeInstallDir(dialog.FolderName))
        {
            MessageBox.Show(Host,
                "Bu klasör kullanılamaz. Bilgisayarındaki bir klasör seç (bir sürücünün kökü ya da ağ klasörü olmasın).",
                "GALDETRA", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ShowTab(LauncherTab.Home);
        await model.CheckAndUpdateAsync(deep: false, Cancel);
    }

    /// <summary>Tıklanan haber kartının bağlantısını açar; kartın bağlantısı yoksa haber sayfasını açar.</summary>
    private void OnNewsClick(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its ListBoxItem, and acts only when that item's
        // DataContext is a NewsCard. Clicks outside any item are ignored.
        if (e.OriginalSource is not DependencyObject source || FindParent<ListBoxItem>(source) is not { DataContext: NewsCard card })
            return;
        Open(card.Url ?? Endpoints.NewsPage);
    }

    private void OnWebsite(object sender, RoutedEventArgs e) => Open(Endpoints.Website);
    private void OnAccount(object sender, RoutedEventArgs e) => Open(Endpoints.Account);
    private void OnDiscord(object sender, RoutedEventArgs e) => Open(Endpoints.Discord);
    private void OnNewsPage(object sender, RoutedEventArgs e) => Open(Endpoints.NewsPage);
    private void OnSupport(object sender, RoutedEventArgs e) => Open(Endpoints.Support);
    private void OnDownloadPage(object sender, RoutedEventArgs e) => Open(Endpoints.DownloadPage);

    /// <summary>Bağlantı yalnızca <see cref="Endpoints.MayOpen"/> izin verirse açılır.</summary>
    private static void Open(Uri uri)
    {
        if (!Endpoints.MayOpen(uri))
            return;
        try
        {
            // UseShellExecute makes the shell open the URI with its default handler, rather than
            // trying to run it as an executable.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            // Varsayılan bir tarayıcı yoksa bağlantıyı açacak bir şey de yoktur — başlatıcı çökmemeli.
        }
    }

    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        // Starts at the child itself. Visuals are climbed through the visual tree and other nodes
        // through the logical tree, because VisualTreeHelper.GetParent rejects non-visual elements
        // such as text runs.
        for (DependencyObject? current = child; current is not null;
             current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is T match)
                return match;
        }
        return null;
    }
}
