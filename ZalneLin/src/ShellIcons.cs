using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using IOPath = System.IO.Path;

namespace ZalneLin;

/// <summary>
/// Keeps the shortcut icons current across updates. Explorer caches an
/// icon by path, so replacing the exe in place leaves it drawing the
/// pre-update icon. Notify the shell that the shortcuts and the current exe
/// changed so both are redrawn without restarting Explorer.
/// </summary>
public static class ShellIcons
{
    /// <summary>
    /// Shell change-notify event and flag values passed to SHChangeNotify.
    /// </summary>
    const int ShcneUpdateItem = 0x00002000;
    const int ShcneAssocChanged = 0x08000000;
    const uint ShcnfPathW = 5;
    const uint ShcnfIdList = 0;
    /// <summary>
    /// The flush flags make the call return once notifications are posted, without waiting for
    /// listeners.
    /// </summary>
    const uint ShcnfFlushNoWait = 0x0000_3000;

    /// <summary>Every place the current user, or anyone else, launches from.</summary>
    public static IEnumerable<string> Shortcuts()
    {
        foreach (var folder in new[]
        {
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.CommonDesktopDirectory,
            Environment.SpecialFolder.Programs,
            Environment.SpecialFolder.CommonPrograms,
        })
        {
            var dir = Environment.GetFolderPath(folder);
            if (!string.IsNullOrEmpty(dir))
            {
                // All four folders are probed; Refresh skips those without the shortcut.
                yield return IOPath.Combine(dir, "GALDETRA Online.lnk");
            }
        }
    }

    public static void Refresh(string exePath)
    {
        try
        {
            // Redraw the exe itself first; it was replaced in place at the same path.
            SHChangeNotify(ShcneUpdateItem, ShcnfPathW | ShcnfFlushNoWait, exePath, IntPtr.Zero);
            foreach (var shortcut in Shortcuts().Where(File.Exists))
            {
                // A shortcut's icon is cached by path and date, so give each
                // shortcut a new date as well.
                File.SetLastWriteTimeUtc(shortcut, DateTime.UtcNow);
                SHChangeNotify(ShcneUpdateItem, ShcnfPathW | ShcnfFlushNoWait, shortcut, IntPtr.Zero);
            }
            // A global association change makes the shell drop its cached icons more broadly than
            // per-item updates.
            SHChangeNotify(ShcneAssocChanged, ShcnfFlushNoWait, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or DllNotFoundException or EntryPointNotFoundException)
        {
            // The icons are decoration, never a reason to stop the update.
        }
    }

    /// <summary>
    /// Two overloads: a string path when the flags say PATHW, a null pointer when no item is given.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern void SHChangeNotify(int eventId, uint flags, string? item1, nint item2);

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
}
