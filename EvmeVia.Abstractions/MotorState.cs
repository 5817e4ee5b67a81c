/*
 * Declares MotorState as an enum with no named values.
 */
namespace EvmeVia.Abstractions
{
    public enum MotorState
    {
    }
}
