using System.Collections.Generic;
using System.Windows.Media;

namespace ZalneLin;

/// <summary>
/// Haber kartı verisi.
/// </summary>
/// <param name="Url">Haberi açan bağlantı; <c>null</c> ise haber sayfasının kendisi.</param>
public sealed record NewsCard(
    string Title,
    string Heading,
    string Date,
    string LongDate,
    string Category,
    IReadOnlyList<string> Points,
    ImageSource Thumbnail,
    Uri? Url);
