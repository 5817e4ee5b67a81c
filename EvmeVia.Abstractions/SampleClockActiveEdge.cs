/*
 * Names the sample clock edges that can be chosen; only Rising is defined.
 */
namespace EvmeVia.Abstractions
{
    public enum SampleClockActiveEdge
    {
        Rising = 0
    }
}
