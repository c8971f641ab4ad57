namespace ZalneLin;

/// <summary>Command-line switches: post-update relaunch, offscreen screenshot/render/art export runs
/// and the tab to show.</summary>
public sealed record LaunchOptions(bool Updated, string? Screenshot, bool Live, LauncherTab Tab,
    string? RenderDir, string? ArtDir)
{
    /// <summary>A --screenshot/--render/--export-art run renders without a visible window and
    /// must not take the single-instance mutex.</summary>
    public bool Offscreen => Screenshot is not null || RenderDir is not null || ArtDir is not null;

    public static LaunchOptions Parse(string[] args)
    {
        // When both switches are given, --settings wins over --notes. With neither, the home tab
        // is shown.
        LauncherTab tab = args.Contains("--settings") ? LauncherTab.Settings
            : args.Contains("--notes") ? LauncherTab.Notes
            : LauncherTab.Home;
        return new LaunchOptions(
            args.Contains("--updated"), Arg("--screenshot"), args.Contains("--live"), tab,
            Arg("--render"), Arg("--export-art"));

        string? Arg(string flag)
        {
            int index = Array.IndexOf(args, flag);
            // Only the first occurrence of a flag counts. A value flag given as the last argument
            // yields null, so that run is not treated as offscreen.
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }
    }
}
