/*
 * Three actions numbered 0 to 2: Play, Update and None.
 */
namespace ZalneLin;

public enum StartAction
{
    Play = 0,
    Update = 1,
    None = 2,
}
