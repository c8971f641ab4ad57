/*
 * three outcomes of a self-update decision: none, available or blocked
 */
namespace ZalneLin.Core
{
    public enum SelfUpdateDecision { None, Available, Blocked }
}
