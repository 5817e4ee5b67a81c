/*
 * Names the trigger sources; None, value 0, is the only one.
 */
namespace EvmeVia.Abstractions
{
    public enum TriggerChannel
    {
        None = 0
    }
}
