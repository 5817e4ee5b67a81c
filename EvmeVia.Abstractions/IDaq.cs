/*
 * Declares the contract for a disposable data-acquisition device. It covers sample clock and start
 * trigger configuration, enabling analog input channels, and a cancellable readout that returns
 * the captured samples as a two-dimensional array of doubles.
 */
using System;
using System.Threading;

namespace EvmeVia.Abstractions
{
    public interface IDaq : IDisposable
    {
        SampleClockActiveEdge ClockActiveEdge { get; }
        ClockChannel ClockSource { get; }
        SampleTriggerActiveEdge TriggerActiveEdge { get; }
        TriggerChannel TriggerSource { get; }

        void Initialize();
        /// <summary>
        /// Sets clock source, frequency, active edge and datapoints per channel in one call; each
        /// of these values also appears as its own property on this interface.
        /// </summary>
        void ConfigureSampleClock(ClockChannel clockSource, double clockFrequency, SampleClockActiveEdge clockActiveEdge, int datapointsPerChannel);
        void ConfigureStartTrigger(TriggerChannel triggerSource);

        int AcquisitionTimeout { get; set; }
        int DatapointsPerChannel { get; set; }
        bool ReverseSignals { get; set; }
        double AcquisitionTime { get; }
        double ClockFrequency { get; }
        bool Connected { get; }
        DaqDeviceInformation Device { get; }
        bool IsBusy { get; }
        int MaxDatapoints { get; }
        double OverheadTime { get; }

        void EnableAIChannels(string channelEnableString);
        /// <summary>
        /// The token lets a caller abandon a pending readout, and isSerialReadout is false when the
        /// argument is omitted.
        /// </summary>
        double[,] GetAnalogChannelsData(CancellationToken token, bool isSerialReadout = false);
        double MaxClockFrequency { get; }

        void SetLatency(int latency);
        int Latency { get; }
    }
}
