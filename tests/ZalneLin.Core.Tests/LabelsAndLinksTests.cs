/*
 * Pins the labels Formatting builds, which use the Turkish decimal comma, and which addresses
 * Endpoints.MayOpen lets the browser open.
 */
using ZalneLin.Core;

namespace ZalneLin.Core.Tests;

public sealed class LabelsAndLinksTests
{
    [Theory]
    [InlineData(1500, "1 KB")]
    [InlineData(-5, "0 KB")]
    [InlineData(1_572_864, "1,5 MB")]
    [InlineData(5_153_960_755, "4,8 GB")]
    public void Size_uses_the_Turkish_decimal_comma(long bytes, string label) =>
        Assert.Equal(label, Formatting.Size(bytes));

    [Theory]
    [InlineData(13_002_342.4, "12,40 MB/sn")]
    [InlineData(0, "")]
    public void Speed_is_empty_when_nothing_moves(double bytesPerSecond, string label) =>
        Assert.Equal(label, Formatting.Speed(bytesPerSecond));

    [Theory]
    [InlineData(0.999, 0, "%99")]
    [InlineData(double.NaN, 0, "%0")]
    [InlineData(1.5, 1_048_576, "%100 – 1,0 MB / 1,0 MB")]
    public void Progress_rounds_down_and_clamps(double fraction, long total, string label) =>
        Assert.Equal(label, Formatting.Progress(fraction, total));

    [Theory]
    [InlineData("https://oyunsitesi.example/haberler", true)]
    [InlineData("https://discord.gg/galdetra", true)]
    [InlineData("http://oyunsitesi.example/", false)]
    [InlineData("https://baska.example/", false)]
    public void Only_the_site_and_the_Discord_link_may_be_opened(string address, bool allowed) =>
        Assert.Equal(allowed, Endpoints.MayOpen(new Uri(address)));
}
