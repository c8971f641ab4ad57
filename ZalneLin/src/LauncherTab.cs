/*
 * Three tabs numbered 0 to 2; Snapshots passes one to MainView.ShowTab.
 */
namespace ZalneLin;

public enum LauncherTab
{
    Home = 0,
    Notes = 1,
    Settings = 2,
}
