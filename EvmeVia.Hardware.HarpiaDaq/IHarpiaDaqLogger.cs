/*
 * Declares the sink that receives each DAQ event as a text message.
 */
namespace EvmeVia.Hardware.HarpiaDaq
{
    public interface IHarpiaDaqLogger
    {
        void LogEvent(string message);
    }
}
