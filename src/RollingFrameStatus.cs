/*
 * Declares a three-value status enum; Added is zero, hence the default.
 */
namespace FrameRoll
{
    public enum RollingFrameStatus { Added, Unchanged, Unmatched }
}
