/*
 * Tests HarpiaDaq against the FTDI class, whose static AttachedDevices and InputVoltages decide
 * which channels are listed and what each analog input reads. xUnit builds a new instance for each
 * test, so the constructor restores both defaults every time. Connect loads and initializes the
 * first listed device, and AssertInputVoltages checks each returned point against the voltage set
 * for its channel, within one code.
 */
using EvmeVia.Abstractions;
using FTD2XX_NET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

// The stand-in's attached hardware is process-wide, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvmeVia.Hardware.HarpiaDaq.Tests
{
    public class HarpiaDaqTests
    {
        private class ListLogger : IHarpiaDaqLogger
        {
            public List<string> Events { get; } = new List<string>();
            public void LogEvent(string message) => Events.Add(message);
        }

        /// <summary>
        /// Captured once when the class loads; tests replace these with new objects instead of
        /// editing them, so the saved references still hold the defaults.
        /// </summary>
        private static readonly List<FTDI.FT_DEVICE_INFO_NODE> DefaultDevices = FTDI.AttachedDevices;
        private static readonly double[] DefaultVoltages = FTDI.InputVoltages;
        // One 18-bit step of the widest range.
        private const double Step = 20.48 / 0x3FFFF;

        public HarpiaDaqTests()
        {
            FTDI.AttachedDevices = DefaultDevices;
            FTDI.InputVoltages = DefaultVoltages;
        }

        private static HarpiaDaq Connect(IHarpiaDaqLogger logger = null)
        {
            // Devices[0] is the first name listed, Dev0 with the default pair of channels; without
            // a logger argument, a ListLogger that nothing reads is passed.
            var daq = HarpiaDaq.LoadDevice(HarpiaDaq.Devices[0], logger ?? new ListLogger());
            daq.Initialize();
            return daq;
        }

        /// <summary>
        /// Connects with AI1 at ±10 V and AI4 at 0..10.24 V, 10 points a channel at 1 kHz.
        /// </summary>
        private static HarpiaDaq ConnectTwoChannels()
        {
            // AI1 reads -2.25 V and AI4 reads 6.125 V, which is outside ±5 V but inside 0..10.24
            // V.
            FTDI.InputVoltages = new[] { 1.5, -2.25, 3.0, -4.5, 6.125, 4.0 };
            var daq = Connect();
            daq.EnableAIChannels("AI1,AI4");
            Assert.True(daq.AIChannels["AI4"].SetRange(0, 10.24));
            daq.ConfigureSampleClock(ClockChannel.InternalHarpia, 1000, SampleClockActiveEdge.Rising, 10);
            return daq;
        }

        private static void AssertInputVoltages(double[,] data, int[] channels, int points)
        {
            // Rows are the enabled channels in order and columns are points; comparing both sizes
            // at once reports both in a single failure.
            Assert.Equal(new[] { channels.Length, points }, new[] { data.GetLength(0), data.GetLength(1) });
            for (int row = 0; row < channels.Length; row++)
            {
                for (int point = 0; point < points; point++)
                {
                    // Step is one code of the 20.48 V span, about 78 µV, so it covers rounding on
                    // every range, because the other spans are narrower.
                    if (Math.Abs(data[row, point] - FTDI.InputVoltages[channels[row]]) > Step)
                    {
                        Assert.Fail($"AI{channels[row]}, point {point}: {data[row, point]} V");
                    }
                }
            }
        }

        private static FTDI.FT_DEVICE_INFO_NODE Channel(string serialNumber, string description) =>
            new FTDI.FT_DEVICE_INFO_NODE { SerialNumber = serialNumber, Description = description };

        [Fact]
        public void Devices_ListsEachPairOfChannelsOnceAndEachNameLoads()
        {
            // LONE1 has only an A channel and the empty serial has no partner, so neither may
            // appear; SECOND2 lists B before A, so pairing must not depend on order.
            FTDI.AttachedDevices = new List<FTDI.FT_DEVICE_INFO_NODE>
            {
                Channel("LONE1A", "Harpia DAQ A"),
                Channel("FIRST1A", "Harpia DAQ A"),
                Channel("", "Harpia DAQ A"),
                Channel("SECOND2B", "Harpia DAQ B"),
                Channel("FIRST1B", "Harpia DAQ B"),
                Channel("SECOND2A", "Harpia DAQ A")
            };

            Assert.Equal(new[] { "Dev0", "Dev1" }, HarpiaDaq.Devices);
            var first = HarpiaDaq.LoadDevice("Dev0").Device;
            var second = HarpiaDaq.LoadDevice("Dev1").Device;
            Assert.Equal(("FIRST1", "E04-561-02", 1), (first.SerialNumber, first.ProductNumber, first.DataChannelNumber));
            Assert.Equal(("SECOND2", "E04-561-02", 5), (second.SerialNumber, second.ProductNumber, second.DataChannelNumber));
        }

        [Fact]
        public void Initialize_ConnectsSixChannelsAndLogs()
        {
            var logger = new ListLogger();
            var daq = Connect(logger);

            Assert.True(daq.Connected);
            Assert.Equal(6, daq.AIChannels.CountAvailable);
            Assert.StartsWith("Harpia DAQ: Initializing Dev0 (Harpia DAQ, ", logger.Events.First());
            Assert.Equal("Harpia DAQ: Initialized successfully", logger.Events.Last());
        }

        [Fact]
        public void GetAnalogChannelsData_ParallelReadoutGivesInputVoltages()
        {
            AssertInputVoltages(ConnectTwoChannels().GetAnalogChannelsData(), new[] { 1, 4 }, 10);
        }

        [Fact]
        public void GetAnalogChannelsData_SerialReadoutThroughIDaqGivesInputVoltages()
        {
            IDaq daq = ConnectTwoChannels();
            AssertInputVoltages(daq.GetAnalogChannelsData(CancellationToken.None, true), new[] { 1, 4 }, 10);
        }

        [Fact]
        public void ClockFrequency_FollowsTheDividerAndItsMaximumTheEnabledChannels()
        {
            var daq = Connect();
            daq.EnableAIChannels("AI0");
            daq.ConfigureSampleClock(ClockChannel.InternalHarpia, 1000, SampleClockActiveEdge.Rising, 5);
            // With one enabled channel and a 1 kHz request, the frequency is kept and the maximum
            // is 1600 Hz.
            Assert.Equal((1000.0, 1600.0), (daq.ClockFrequency, daq.MaxClockFrequency));

            daq.EnableAIChannels("AI0,AI1,AI2");
            daq.SetClockFrequency(2000000);
            // A 2 MHz request gives 1 MHz, above the 715 Hz maximum that three channels allow, so
            // the setter does not clamp to MaxClockFrequency.
            Assert.Equal((1000000.0, 715.0), (daq.ClockFrequency, daq.MaxClockFrequency));
        }

        [Fact]
        public void SetLatency_ChangesLatency()
        {
            var daq = Connect();
            Assert.Equal(50, daq.Latency);
            daq.SetLatency(16);
            Assert.Equal(16, daq.Latency);
        }

        [Fact]
        public void Dispose_ClosesTheHandleSoThatReadsFailAndAreLogged()
        {
            var logger = new ListLogger();
            var daq = Connect(logger);
            daq.EnableAIChannels("AI0");
            daq.ConfigureSampleClock(ClockChannel.InternalHarpia, 1000, SampleClockActiveEdge.Rising, 5);
            // After Dispose, reading returns an empty array and logs the exception, while
            // SetLatency throws a DaqException.
            daq.Dispose();

            Assert.Empty(daq.GetAnalogChannelsData());
            Assert.StartsWith("Harpia DAQ: Exception at GetAnalogChannelsData", logger.Events.Last());
            Assert.Throws<DaqException>(() => daq.SetLatency(16));
        }

        [Fact]
        public void ChannelLists_AreReadFromTheLastDigitOfEachName()
        {
            var channels = Connect().AIChannels;
            // Commas, semicolons and spaces all separate names, and each name is read by its last
            // digit.
            channels.Enable(" AI0 , AI2;AI5 ");
            Assert.Equal("AI0,AI2,AI5", channels.ToString());
            // Disable turns on every channel not listed, so AI4, which was off after the Enable
            // call, is on again.
            channels.Disable("AI1;AI3");
            Assert.Equal("AI0,AI2,AI4,AI5", channels.ToString());
            // An empty list enables nothing, so every channel is off.
            channels.Enable("");
            Assert.Equal(0, channels.CountEnabled);
            Assert.Same(channels[3], channels["AI3"]);
            Assert.Null(channels["AIx"]);
        }

        [Fact]
        public void SetRange_TakesOnlyExactRangesAndIndexesUpToSeven()
        {
            var channel = Connect().AIChannels[0];
            Assert.True(channel.SetRange(-5, 5));
            // No range is exactly -1..1 V, so the call returns false and the earlier -5..5 V range
            // stays in place.
            Assert.False(channel.SetRange(-1, 1));
            Assert.Equal((-5.0, 5.0, true), (channel.MinimumValue, channel.MaximumValue, channel.IsEnabled));
            // Range indexes run from 0 to 7, the eight three-bit codes of FTDI's SoftSpan table;
            // any other index throws.
            Assert.Throws<DaqException>(() => channel.SetRange(8));
            Assert.Throws<DaqException>(() => channel.SetRange(-1));
        }

        [Fact]
        public void LoadDeviceAndInitialize_FailForACardThatIsNotThere()
        {
            var name = HarpiaDaq.Devices[0];
            // An unknown name throws InvalidOperationException, not DaqException.
            Assert.Throws<InvalidOperationException>(() => HarpiaDaq.LoadDevice("Dev9"));
            var daq = HarpiaDaq.LoadDevice(name);

            // With no devices attached, OpenByIndex in FTDI returns FT_DEVICE_NOT_FOUND for any
            // index; Initialize must then throw DaqException and leave Connected false.
            FTDI.AttachedDevices = new List<FTDI.FT_DEVICE_INFO_NODE>();
            Assert.Throws<DaqException>(() => daq.Initialize());
            Assert.False(daq.Connected);
        }

        [Fact]
        public void GetAnalogChannelsData_ReadsMoreThanMaxDatapointsInChunks()
        {
            var daq = Connect();
            daq.EnableAIChannels("AI2");
            // MaxDatapoints + 2 points at 1 kHz take that many milliseconds to sample, so the
            // timeout is raised to 60 s.
            daq.AcquisitionTimeout = 60000;
            var points = daq.MaxDatapoints + 2;
            daq.ConfigureSampleClock(ClockChannel.InternalHarpia, 1000, SampleClockActiveEdge.Rising, points);

            AssertInputVoltages(daq.GetAnalogChannelsData(), new[] { 2 }, points);
            Assert.Equal(points, daq.DatapointsPerChannel);
        }
    }
}
