using System.Windows.Media;

namespace ZalneLin;

/// <summary>Sunucu durumu kutusundaki bir satır.</summary>
public sealed record ServerLine(string Label, string State, Brush Brush);
