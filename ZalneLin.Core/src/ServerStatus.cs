namespace ZalneLin.Core;

/// <summary>Tek sunucu örneğinin durum kartı verisi.</summary>
public sealed record ServerStatus(bool Online, int Players, string? Phase)
{
    /// <summary>
    /// Fallback when the requested instance has no row: offline, zero players and no phase, so the
    /// card never has to handle null.
    /// </summary>
    public static ServerStatus Unknown { get; } = new(false, 0, null);
}

/// <summary>Durum panelindeki bir sunucu örneğinin satırı.</summary>
public sealed record ServerRow(string Instance, bool Online, int Players, string? Phase);
