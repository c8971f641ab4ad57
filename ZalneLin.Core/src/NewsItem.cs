using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalneLin.Core;

/// <summary>feed.json'daki tek bir duyuru. Değiştirilemez, iş mantığı yok.</summary>
/// <param name="Id">Duyurunun kimliği.</param>
/// <param name="Category">Duyurunun kategorisi.</param>
/// <param name="Title">Duyurunun başlığı.</param>
/// <param name="Date">Duyurunun tarihi (varsa).</param>
/// <param name="Summary">Duyurunun özeti.</param>
/// <param name="Url">Duyurunun tam haber sayfasındaki adresi (varsa).</param>
public sealed record NewsItem(string Id, string Category, string Title,
                              DateOnly? Date, string Summary, Uri? Url) {
    // Duyurunun maddeleri; verilmezse boş.
    public IReadOnlyList<string> Points { get; init; } = Array.Empty<string>();

    /// <summary>Türkçe uzun tarih ("24 Haziran 2026").</summary>
    public string DateText => Date is { } d ? $"{d.Day} {Months[d.Month - 1]} {d.Year}" : "";

    /// <summary>
    /// Kısa tarih, tek satıra sığar ("30.10.2026").
    /// </summary>
    public string ShortDateText => Date is { } d
        ? d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Indexed by Month - 1, so January is index 0; the array must keep exactly twelve names in
    /// calendar order.
    /// </summary>
    private static readonly string[] Months = {
        "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran",
        "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"
    };
}
