/*
 * Turns byte counts, speeds and progress fractions into labels fixed to tr-TR, so decimals use a
 * comma on any OS; Progress reuses Size for both of its byte figures.
 */
using System.Globalization;

namespace ZalneLin.Core;

/// <summary>İlerleme etiketleri (boyut/hız): Türkçe VİRGÜL ondalık, işletim sisteminin kültüründen bağımsız.</summary>
public static class Formatting
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    public static string Size(long bytes)
    {
        const double mb = 1024d * 1024, gb = mb * 1024;
        // Under 1 MB the KB value is floored by integer division (1536 → "1 KB"), and negative
        // input shows "0 KB"; 1,572,864 bytes gives "1,5 MB".
        return bytes < gb
            ? (bytes < mb ? Math.Max(0, bytes / 1024).ToString(Turkish) + " KB"
                          : (bytes / mb).ToString("0.0", Turkish) + " MB")
            : (bytes / gb).ToString("0.0", Turkish) + " GB";
    }

    public static string Speed(double bytesPerSecond)
    {
        // Zero or negative speed yields an empty label.
        return bytesPerSecond <= 0 ? "" : (bytesPerSecond / 1024d / 1024d).ToString("0.00", Turkish) + " MB/sn";
    }

    /// <summary>Aşağı yuvarlanmış yüzde etiketi; toplam boyut bilindiğinde işlenen ve toplam boyut da eklenir.</summary>
    public static string Progress(double fraction, long totalBytes)
    {
        // NaN is mapped to 0 first, because Math.Clamp would pass NaN through.
        fraction = double.IsNaN(fraction) ? 0 : Math.Clamp(fraction, 0, 1);
        var pct = "%" + Math.Floor(fraction * 100).ToString(Turkish);
        // Example: fraction 0.5 with 2 GB total gives "%50 – 1,0 GB / 2,0 GB".
        return totalBytes > 0 ? $"{pct} – {Size((long)(fraction * totalBytes))} / {Size(totalBytes)}" : pct;
    }
}
