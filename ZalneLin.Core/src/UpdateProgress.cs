namespace ZalneLin.Core;

/// <summary>Güncelleme ekranına gösterilen ilerleme. Oranlar 0..1.</summary>
public sealed record UpdateProgress(
    string Stage,
    string CurrentFile,
    double CurrentFraction,
    double TotalFraction,
    double BytesPerSecond);
