using System.Text.RegularExpressions;

namespace ZalneLin.Core;

/// <summary>The game's version as the player sees it: <c>v0.68</c>.</summary>
public readonly partial record struct GameVersion(int Major, int Minor)
{
    public static bool TryParse(string? text, out GameVersion version)
    {
        var match = text is null ? Match.Empty : Pattern().Match(text);
        // int.TryParse refuses a number too large for an int, so such a version is refused too.
        if (match.Success && int.TryParse(match.Groups[1].ValueSpan, out var major)
                          && int.TryParse(match.Groups[2].ValueSpan, out var minor))
        {
            version = new GameVersion(major, minor);
            return true;
        }

        version = default;
        return false;
    }

    public override string ToString() => $"v{Major}.{Minor}";

    [GeneratedRegex(@"^v([0-9]+)\.([0-9]+)\z")]
    private static partial Regex Pattern();
}
