namespace EvmeVia.Hardware.HarpiaDaq
{
    /// <summary>
    /// Dummy logger, does not do anything.
    /// </summary>
    internal class DummyLogger : IHarpiaDaqLogger
    {
        /// <inheritdoc/>
        public void LogEvent(string message)
        {
        }
    }
}
