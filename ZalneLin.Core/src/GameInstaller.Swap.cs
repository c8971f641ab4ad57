namespace ZalneLin.Core;

public sealed partial class GameInstaller
{
    /// <summary>
    /// Puts the built copy in place: the current game, if any, becomes the previous copy (an older
    /// previous copy goes), and the next folder becomes the game folder. When the after-swap check
    /// refuses the new folder, the previous copy is put back.
    /// </summary>
    private void Swap()
    {
        if (Directory.Exists(GameDir))
        {
            TryDelete(PreviousDir);
            Directory.Move(GameDir, PreviousDir);
        }

        Directory.Move(NextDir, GameDir);

        if (AfterSwapCheck is { } check && !check(GameDir))
        {
            if (Directory.Exists(PreviousDir))
                RestorePrevious();
            throw new UpdateException("Yeni sürüm denetimden geçmedi; önceki sürüme dönüldü.");
        }
    }
}
