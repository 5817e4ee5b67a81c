/*
 * Names the clock sources for sampling; InternalHarpia, value 0, is the only one.
 */
namespace EvmeVia.Abstractions
{
    public enum ClockChannel
    {
        InternalHarpia = 0
    }
}
