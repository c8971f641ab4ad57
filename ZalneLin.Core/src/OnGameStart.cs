/*
 * a choice of two values, minimize or close, for when a game starts
 */
namespace ZalneLin.Core
{
    public enum OnGameStart { Minimize, Close }
}
