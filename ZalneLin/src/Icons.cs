/*
 * Supplies shared visuals: a frozen logo geometry built once, bundled images loaded from pack URIs
 * and cached by file name, and two user controls. Emblem switches between two child elements
 * through a dependency property. NewsThumbnail wraps any index, negatives included, onto the three
 * thumbnails: index 4 gives news-2.jpg and index -1 gives news-3.jpg.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalneLin;

public static class Glyphs
{
    static Geometry CreateDiscord()
    {
        const string bubble = "M 3,6 C 6,4 9,3.5 10,4 L 10.6,5.1 C 11.5,5 12.5,5 13.4,5.1 L 14,4 " +
            "C 15,3.5 18,4 21,6 C 23,9.5 23.6,13.5 23,17.6 C 21,19.1 19,20.1 17,20.6 L 15.8,18.7 " +
            "C 16.6,18.4 17.4,18 18,17.6 L 17.6,17.2 C 14,18.9 10,18.9 6.4,17.2 L 6,17.6 " +
            "C 6.6,18 7.4,18.4 8.2,18.7 L 7,20.6 C 5,20.1 3,19.1 1,17.6 C 0.4,13.5 1,9.5 3,6 Z";
        // With even-odd filling, the two ellipses lying inside the bubble render as holes rather
        // than filled shapes.
        GeometryGroup discord = new() { FillRule = FillRule.EvenOdd };
        discord.Children.Add(Geometry.Parse(bubble));
        discord.Children.Add(new EllipseGeometry(new Point(8.4, 12.9), 1.75, 1.95));
        discord.Children.Add(new EllipseGeometry(new Point(15.6, 12.9), 1.75, 1.95));
        // Freezing makes the geometry read-only, so one static instance can be shared by every
        // element that draws it.
        discord.Freeze();
        return discord;
    }

    public static Geometry Discord { get; } = CreateDiscord();
}

/// <summary>Bundled key art, loaded once and cached.</summary>
public static class Art
{
    static readonly string[] Thumbnails = ["news-1.jpg", "news-2.jpg", "news-3.jpg"];
    /// <summary>
    /// Maps a file name to its loaded image, or to null when loading failed.
    /// </summary>
    static readonly Dictionary<string, ImageSource?> Loaded = new();

    public static ImageSource? Background => Load("background.jpg");

    /// <summary>News item thumbnails cycle through the bundled key art.</summary>
    public static ImageSource? NewsThumbnail(int index) => Load(Thumbnails[((index % Thumbnails.Length) + Thumbnails.Length) % Thumbnails.Length]);

    static ImageSource? Load(string name)
    {
        if (Loaded.TryGetValue(name, out ImageSource? cached)) return cached; // failures are cached too
        try
        {
            BitmapImage image = new();
            image.BeginInit();
            image.UriSource = new Uri($"pack://application:,,,/Assets/Art/{name}");
            // OnLoad makes the image load during EndInit, so load errors surface inside this try.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return Loaded[name] = image;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException)
        {
            return Loaded[name] = null;
        }
    }
}

/// <summary>The emblem, drawn detailed or in a bold simple form (Simple).</summary>
public partial class Emblem : UserControl
{
    /// <summary>
    /// The callback reapplies visibility each time Simple changes.
    /// </summary>
    public static readonly DependencyProperty SimpleProperty = DependencyProperty.Register(
        nameof(Simple), typeof(bool), typeof(Emblem), new PropertyMetadata(false, (d, _) => ((Emblem)d).Apply()));

    public Emblem()
    {
        InitializeComponent();
        // The default value never raises the change callback, so the initial state is applied
        // here.
        Apply();
    }

    public bool Simple
    {
        get => (bool)GetValue(SimpleProperty);
        set => SetValue(SimpleProperty, value);
    }

    void Apply()
    {
        // Exactly one of the two drawings is visible at any time.
        Detailed.Visibility = Simple ? Visibility.Collapsed : Visibility.Visible;
        Bold.Visibility = Simple ? Visibility.Visible : Visibility.Collapsed;
    }
}

/// <summary>The crest artwork.</summary>
public partial class Crest : UserControl
{
    public Crest() => InitializeComponent();
}
