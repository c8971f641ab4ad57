using System.Text;
using System.Text.Json;

namespace ZalneLin.Core;

/// <summary>Açılış paneli ve durum kartının beslemeleri: geçersiz öğeler atlanır, tek bozuk öğe geri kalanı
/// öldürmez; çözümlenemeyen URL düşer.</summary>
public static class Feeds
{
    public const int NewsShown = 10;

    /// <summary>Duyuru akışı: <c>entries[{id, date, category, title, summary, url, points[]}]</c>, beslemedeki sırayla
    /// en fazla <see cref="NewsShown"/> tanesi.</summary>
    public static IReadOnlyList<NewsItem> ParseNews(string json, UrlPolicy policy, int limit = NewsShown)
    {
        var result = new List<NewsItem>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root that is not an object, or has no "entries" array, yields an empty list rather
            // than an exception.
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array) return result;
            foreach (var entry in entries.EnumerateArray())
            {
                // The limit counts only accepted items; skipped entries do not use up the quota,
                // so with limit 10 the eleventh valid entry is never read.
                if (result.Count >= limit) break;
                if (entry.ValueKind != JsonValueKind.Object) continue;
                var title = Text(entry, "title", 160);
                // An entry whose title is missing, not a string, or only control characters and
                // spaces is dropped whole.
                if (string.IsNullOrWhiteSpace(title)) continue; // başlıksız öğe yok

                // Only an exact yyyy-MM-dd date is accepted; anything else, including a missing
                // field, leaves the date null without dropping the item.
                DateOnly? date = DateOnly.TryParseExact(Text(entry, "date", 16), "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;
                var rawUrl = Text(entry, "url", 300);
                // Relative links resolve against the news page; when the policy rejects the link
                // the item stays but has no link.
                var url = rawUrl is null ? null : policy.Resolve(Endpoints.NewsPage, rawUrl); // çözülmezse "devamı" düşer
                var points = new List<string>();
                if (entry.TryGetProperty("points", out var ps) && ps.ValueKind == JsonValueKind.Array)
                    foreach (var p in ps.EnumerateArray())
                    {
                        // At most 12 bullet points are kept; non-string and empty points are
                        // skipped and do not count toward the 12.
                        if (points.Count >= 12) break;
                        if (p.ValueKind != JsonValueKind.String) continue;
                        var t = Clean(p.GetString(), 600);
                        if (t is { Length: > 0 }) points.Add(t);
                    }
                result.Add(new NewsItem(Text(entry, "id", 80) ?? "", Text(entry, "category", 40) ?? "", title, date,
                    Text(entry, "summary", 400) ?? "", url) { Points = points });
            }
        }
        catch (JsonException)
        {
            // Bozuk besleme: duyuru yok, kart son duyuruyu / yayın notunu gösterir.
        }
        return result;
    }

    /// <summary>Son çare: sürümün yayın notlarından tek duyuru. İlk satır başlık, ikinci satır özet, ilk satırdan
    /// sonrakiler maddelerdir; tarih <c>publishedAt</c>'tan alınır.</summary>
    public static NewsItem? FromReleaseNotes(string version, DateTimeOffset? publishedAt, string? notes)
    {
        // Lines are cleaned one by one, so a trailing carriage return from CRLF notes is removed
        // as a control character and blank lines vanish.
        var lines = (notes ?? "").Split('\n').Select(l => Clean(l, 600) ?? "").Where(l => l.Length > 0).ToList();
        // Returns null only when there are neither note lines nor a version to use as the title.
        if (lines.Count == 0 && string.IsNullOrWhiteSpace(version)) return null;
        var title = lines.Count > 0 ? lines[0] : version;
        if (title.Length > 160) title = title[..160];
        // The summary repeats the first bullet, since the points start at the second line as well.
        return new NewsItem("release-" + version, "Sürüm", title, publishedAt is { } p ? DateOnly.FromDateTime(p.ToLocalTime().Date) : null,
            lines.Count > 1 ? lines[1] : "", Endpoints.NewsPage)
        { Points = lines.Skip(1).ToList() };
    }

    public static (IReadOnlyList<NewsItem> Items, NewsOrigin Origin) Pick(IReadOnlyList<NewsItem>? online, IReadOnlyList<NewsItem>? cached, NewsItem? releaseNotes)
    {
        // Priority is online, then cached, then release notes; an empty list counts as absent and
        // falls through.
        if (online is { Count: > 0 }) return (online, NewsOrigin.Online);
        if (cached is { Count: > 0 }) return (cached, NewsOrigin.Cache);
        if (releaseNotes is not null) return ([releaseNotes], NewsOrigin.ManifestNotes);
        return ([], NewsOrigin.None);
    }

    /// <summary>Durum tablosundan (<c>servers[{instance,online,players,phase}]</c>) istenen örneğin durumu;
    /// satır yoksa <see cref="ServerStatus.Unknown"/>.</summary>
    public static ServerStatus ParseStatus(string json, string instance = "test")
    {
        var row = ParseServers(json).FirstOrDefault(s => s.Instance == instance);
        return row is not null ? new ServerStatus(row.Online, row.Players, row.Phase) : ServerStatus.Unknown;
    }

    /// <summary>Durum paneli: <c>servers[{instance, online, players, phase}]</c>; bilinmeyen alanlar ve nesne olmayan
    /// satırlar yok sayılır, yalnız <see cref="Endpoints.ShownInstances"/> içindeki örnekler, her biri en fazla bir kez;
    /// sıra o listenin sırası.</summary>
    public static IReadOnlyList<ServerRow> ParseServers(string json)
    {
        var rows = new List<ServerRow>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("servers", out var list) || list.ValueKind != JsonValueKind.Array) return rows;
            foreach (var e in list.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                var instance = Text(e, "instance", 40);
                // Unknown instances are filtered before the duplicate check, so only the first row
                // for each shown instance survives.
                if (instance is null || !Endpoints.ShownInstances.Contains(instance)) continue;
                if (rows.Any(r => r.Instance == instance)) continue;
                // Only a JSON true counts as online; strings like "true" or numbers read as
                // offline.
                var online = e.TryGetProperty("online", out var o) && o.ValueKind == JsonValueKind.True;
                // Negative, fractional or out-of-range player counts become 0.
                var players = e.TryGetProperty("players", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var n) && n >= 0 ? n : 0;
                // An offline server always reports 0 players, whatever the feed says.
                rows.Add(new ServerRow(instance, online, online ? players : 0, Text(e, "phase", 40)));
            }
        }
        catch (JsonException)
        {
        }
        // Sorting by position in ShownInstances gives a stable panel order independent of feed
        // order.
        return rows.OrderBy(r => Array.IndexOf(Endpoints.ShownInstances, r.Instance)).ToList();
    }

    /// <summary>Faz etiketini Türkçe'ye çevirir — bilinmeyen faz için "—" döner.</summary>
    public static string PhaseText(string? phase)
    {
        return phase switch
        {
            "lobby" => "Lobide, oyuncu bekliyor",
            "preparation" => "Sefere hazırlanıyor",
            "travel" => "Kervan yolda",
            "report" => "Sefer raporu",
            _ => "—"
        };
    }

    /// <summary>Durum satırı etiketi: örnek kimliği olduğu gibi büyük.</summary>
    public static string InstanceLabel(string instance) => instance.ToUpperInvariant();

    // --- Yapısal okuma + güvenlik -------------------------------------------------------------------------

    private static string? Text(JsonElement element, string name, int max)
    {
        return element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? Clean(v.GetString(), max) : null;
    }

    /// <summary>Denetim karakterlerini atar, baştaki/sondaki boşluğu kırpar ve en fazla <paramref name="max"/>
    /// karaktere keser.</summary>
    private static string? Clean(string? text, int max)
    {
        if (text is null) return null;
        // Control characters are removed before trimming and cutting, so the length limit applies
        // to visible text.
        var t = new string(text.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return t.Length > max ? t[..max] : t;
    }

}
