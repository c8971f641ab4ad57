/*
 * Renders launcher views and art controls to PNG files without showing a window. Each element is
 * laid out by LayOutAsync, which runs two measure and arrange passes and yields to the dispatcher
 * after each. Save then draws the element into a bitmap whose pixel size and DPI are multiplied by
 * the scale. SaveAllAsync switches the model's demo mode on for the first Home capture, then off
 * for the remaining captures.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ZalneLin;

/// <summary>Renders the UI to PNG files.</summary>
public static class Snapshots
{
    /// <summary>
    /// The default scale turns a 400-unit-wide view into 600 pixels at 144 DPI.
    /// </summary>
    public const double Scale = 1.5;

    public static async Task SaveViewAsync(
        MainViewModel model,
        LauncherTab tab,
        string path,
        double scale = Scale)
    {
        var view = new MainView { DataContext = model };
        // Passing false keeps the embers still, so the capture is a fixed frame.
        view.StartEmbers(animate: false);
        view.ShowTab(tab);

        await LayOutAsync(view, new Size(view.Width, view.Height));
        Save(view, view.Width, view.Height, scale, path);
    }

    public static async Task SaveAllAsync(MainViewModel model, string dir)
    {
        Directory.CreateDirectory(dir);
        model.ShowDemo(true);
        await SaveViewAsync(model, LauncherTab.Home, Path.Combine(dir, "home-downloading.png"));
        model.ShowDemo(false);
        await SaveViewAsync(model, LauncherTab.Home, Path.Combine(dir, "home-uptodate.png"));
        await SaveViewAsync(model, LauncherTab.Notes, Path.Combine(dir, "patch-notes.png"));
        await SaveViewAsync(model, LauncherTab.Settings, Path.Combine(dir, "settings.png"));
    }

    public static async Task ExportArtAsync(string dir)
    {
        Directory.CreateDirectory(dir);
        foreach (var size in new[] { 16, 20, 24, 32, 40, 48, 64, 128, 256 })
        {
            // Sizes 16 to 32 get the Simple emblem, and sizes 40 and above get the full one.
            var emblem = new Emblem { Simple = size <= 32, Width = size, Height = size };
            await LayOutAsync(emblem, new Size(size, size));
            Save(emblem, size, size, 1, Path.Combine(dir, $"icon-{size}.png"));
        }

        var crest = new Crest { Width = 400, Height = 96 };
        await LayOutAsync(crest, new Size(400, 96));
        // The crest is laid out once and saved twice: at 1200x288 pixels with scale 3, and at
        // 2400x576 with scale 6.
        Save(crest, 400, 96, 3, Path.Combine(dir, "galdetra-logo.png"));
        Save(crest, 400, 96, 6, Path.Combine(dir, "site-crest.png"));

        var big = new Emblem { Width = 512, Height = 512 };
        await LayOutAsync(big, new Size(512, 512));
        Save(big, 512, 512, 1, Path.Combine(dir, "site-emblem.png"));
    }

    static async Task LayOutAsync(UIElement element, Size size)
    {
        // Measure, then measure again: the second pass sizes anything whose
        // child was created during the first.
        for (var pass = 0; pass < 2; pass++)
        {
            element.Measure(size);
            element.Arrange(new Rect(size));
            element.UpdateLayout();
            // Awaiting an empty idle-priority invoke lets queued higher-priority work run before
            // the next pass or the render.
            await Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        }
    }

    static void Save(Visual visual, double width, double height, double scale, string path)
    {
        // Raising the DPI to 96 times the scale maps device-independent units onto the larger
        // pixel grid. For example, scale 3 gives 288 DPI.
        var bitmap = new RenderTargetBitmap(
            (int)Math.Round(width * scale), (int)Math.Round(height * scale),
            96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bitmap.Render(visual);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // The path is made full first, so a bare file name still has a parent directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
