/*
 * Reads optional settings from the arguments, opens the first listed card with a console logger,
 * enables its channels and sets the internal clock, then takes one acquisition through IDaq and
 * prints a row of voltages per channel before disposing the card.
 */
using EvmeVia.Abstractions;
using EvmeVia.Hardware.HarpiaDaq;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace HarpiaDaqExample
{
    /// <summary>
    /// Finds the attached cards, opens the first, sets it up and reads each enabled channel.
    /// Arguments, each optional: channel list (AI0,AI3), clock frequency in Hz (1000), points per
    /// channel (5), and "serial" for the serial readout.
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            var channels = (args.Length > 0) ? args[0] : "AI0,AI3";
            // Invariant culture makes "1000.5" parse the same on any locale; text that isn't a
            // number throws.
            var frequency = (args.Length > 1) ? double.Parse(args[1], CultureInfo.InvariantCulture) : 1000;
            var points = (args.Length > 2) ? int.Parse(args[2], CultureInfo.InvariantCulture) : 5;
            // Only the exact text "serial" turns serial readout on; any other fourth argument
            // leaves it off.
            var isSerialReadout = (args.Length > 3) && (args[3] == "serial");

            var devices = HarpiaDaq.Devices;
            Console.WriteLine("Devices: " + String.Join(", ", devices));
            var daq = HarpiaDaq.LoadDevice(devices[0], new ConsoleLogger());
            daq.Initialize();
            daq.EnableAIChannels(channels);
            daq.ConfigureSampleClock(ClockChannel.InternalHarpia, frequency, SampleClockActiveEdge.Rising, points);
            Console.WriteLine($"Clock frequency: {daq.ClockFrequency} Hz, maximum: {daq.MaxClockFrequency} Hz");
            Console.WriteLine($"Enabled channels: {daq.AIChannels}");

            IDaq idaq = daq;
            var data = idaq.GetAnalogChannelsData(CancellationToken.None, isSerialReadout);
            // Row ix of data is labelled with the ix-th name, so rows are taken to follow the
            // order of AIChannels' text.
            var names = daq.AIChannels.ToString().Split(',');
            for (int ix = 0; ix < data.GetLength(0); ix++)
            {
                // Each column is one point, printed with four decimals, such as 1.25 as "1.2500".
                var values = Enumerable.Range(0, data.GetLength(1)).Select(jx => data[ix, jx].ToString("F4", CultureInfo.InvariantCulture));
                Console.WriteLine($"{names[ix]} (V): {String.Join(" ", values)}");
            }
            daq.Dispose();
        }
    }
}
