using EvmeVia.Hardware.HarpiaDaq;
using System;

namespace HarpiaDaqExample
{
    /// <summary>
    /// Writes each event of the DAQ to the console.
    /// </summary>
    internal class ConsoleLogger : IHarpiaDaqLogger
    {
        public void LogEvent(string message)
        {
            Console.WriteLine(message);
        }
    }
}
