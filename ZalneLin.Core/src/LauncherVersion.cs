using System.Diagnostics.CodeAnalysis;

namespace ZalneLin.Core;

/// <summary>The launcher's own version, <c>1.3.0</c>.</summary>
public static class LauncherVersion
{
    /// <summary>
    /// Accepts <c>1.3.0</c>, and the informational version the SDK writes, <c>1.3.0+&lt;commit&gt;</c>,
    /// whose part after <c>+</c> is dropped.
    /// </summary>
    public static bool TryParse(string text, [NotNullWhen(true)] out Version? version) =>
        Version.TryParse(text.Split('+')[0], out version) && version is { Build: >= 0, Revision: < 0 };

    public static string Format(Version version) => version.ToString(3);
}
