/*
 * Names the trigger edges that can be chosen; only Rising is defined.
 */
namespace EvmeVia.Abstractions
{
    public enum SampleTriggerActiveEdge
    {
        Rising = 0
    }
}
