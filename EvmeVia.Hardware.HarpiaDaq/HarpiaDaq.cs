/*
 * Drives an FTDI-based USB data-acquisition unit through the D2XX driver. It finds units as pairs
 * of FTDI interfaces, opens one of them, and acquires analog samples. The calls must come in
 * order: reading Devices fills the static list that LoadDevice searches, and Initialize opens the
 * port and creates AIChannels, which every channel, arming and decoding step dereferences. Each
 * acquisition writes a 10-byte configuration message that arms the unit, then reads back 3-byte
 * samples until the expected byte count arrives. Each sample is decoded into an 18-bit code, a
 * channel number and a range code, scaled by that range's span, and stored in a row chosen by
 * ChannelMap. The reusable buffers, IsBusy, the shared byte counter dataCntr and the timeout retry
 * counter are instance state shared by both readout paths.
 */
using FTD2XX_NET;
using EvmeVia.Abstractions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;


namespace EvmeVia.Hardware.HarpiaDaq
{
    public class HarpiaDaq : IDisposable, IDaq
    {
        /// <summary>
        /// Number of AIChannel objects Initialize creates; channels are named CH0 to CH5.
        /// </summary>
        public const int NumberOfChannels = 6;
        public const int AIChannelCount = 6;
        /// <summary>
        /// Total attempts per acquisition, counting the first: timeouts 1 to 4 each start a
        /// recursive retry, and the fifth throws TimeoutException.
        /// </summary>
        public const int TimeoutRetriesMax = 5;

        /// <summary>
        /// Applied only inside Initialize, which returns early once Connected, so a change after
        /// connecting has no effect.
        /// </summary>
        public uint UsbInTransferSize { get; set; } = 4096;
        /// <summary>
        /// 16777215 is 2^24 - 1, the largest count that fits the three bytes the arm message
        /// reserves for DatapointsPerChannel; longer requests are split into chunks of this size.
        /// </summary>
        public int MaxDatapoints { get; private set; } = 16777215;
        public bool IsBusy { get; private set; } = false;
        public bool ReverseSignals { get; set; } = false;
        /// <summary>
        /// Milliseconds allowed for one whole acquisition, measured from just before arming until
        /// the last expected byte is read.
        /// </summary>
        public int AcquisitionTimeout { get; set; } = 5000;
        public TriggerChannel TriggerSource { get; private set; } = TriggerChannel.None;
        public ClockChannel ClockSource { get; private set; } = ClockChannel.InternalHarpia;
        /// <summary>
        /// Bit layout of a sample's first byte as decoded below: bits 0-2 hold the range code, bits
        /// 3-5 the channel, and bits 6-7 the two lowest data bits. CLOCK_EDGE_BIT_POS also places
        /// the clock edge in the arm message.
        /// </summary>
        enum BitPosition : byte
        {
            START_BIT_POS = 0,
            CLOCK_BIT_POS = 1,
            MUX_BIT_POS = 2,
            CHANNEL_BITS_POS = 3,
            CLOCK_EDGE_BIT_POS = 6
        }
        /// <summary>
        /// The START, CLOCK and MUX masks together cover bits 0-2 (value 7), which is how the
        /// decoders extract the range code.
        /// </summary>
        enum Mask : byte
        {
            START_MASK = 0b00000001,
            CLOCK_MASK = 0b00000010,
            MUX_MASK = 0b00000100,
            CHANNEL_MASK = 0b00111000,
            CLOCK_EDGE_MASK = 0b01000000,

            START_ENABLE = 0b00000001,
            EXTERNAL_CLK = 0b00000010,
            LEFT_CHANNELS = 0b00001000,
        }
        enum Message : byte
        {
            WRITE_CFG = 0,
            READ_CFG = 1,
            READ_STORY = 2,
            ARM_DAQ = 3,
            RESET_DMAS = 9,
            RESET_MCU = 16,
            RESET_CTRL_SPI = 17,
            BLANK = 0b11111111
        }
        public SampleTriggerActiveEdge TriggerActiveEdge { get; private set; } = SampleTriggerActiveEdge.Rising;
        public bool Connected { get; private set; } = false;

        /// <summary>
        /// Stays null until Initialize succeeds; EnableAIChannels, the clock-limit table, the
        /// channel map and arming all dereference it.
        /// </summary>
        public AIChannelCollection AIChannels;

        public int LastAcquisitionTimeoutRetries { get; set; } = 0;
        /// <summary>
        /// Counts consecutive timeouts across the recursive retries and is reset to zero only after
        /// an acquisition completes.
        /// </summary>
        private int TimeoutRetries { get; set; } = 0;


        public HarpiaDaq() { }
        /// <summary>
        /// Searches only the static list that the Devices getter last filled; First throws
        /// InvalidOperationException when no entry has that name.
        /// </summary>
        public static HarpiaDaq LoadDevice(string deviceName)
        {
            var daq = new HarpiaDaq();
            daq.Device = devices.First(ix => ix.DeviceName == deviceName);
            daq.myLogger = new DummyLogger();
            return daq;
        }
        public static HarpiaDaq LoadDevice(string deviceName, IHarpiaDaqLogger logger)
        {
            var daq = new HarpiaDaq();
            daq.Device = devices.First(ix => ix.DeviceName == deviceName);
            daq.myLogger = logger;
            return daq;
        }
        /// <summary>
        /// Re-enumerates the FTDI devices on every read and replaces the static list, so the names
        /// LoadDevice accepts are those from the latest read.
        /// </summary>
        public static List<string> Devices
        {
            get
            {
                GetDevices();
                return devices.Select(ix=>ix.ToString()).ToList();
            }
        }
        public DaqDeviceInformation Device { get; private set; }

        /// <summary>
        /// Stopwatch milliseconds from arming to the end of reading; OverheadTime covers buffer
        /// preparation before arming.
        /// </summary>
        public double AcquisitionTime { get; private set; }
        public double OverheadTime { get; private set; }

        public SampleClockActiveEdge ClockActiveEdge { get; private set; }

        /// <summary>
        /// Reused across acquisitions of the same shape and returned directly, so a caller's array
        /// is overwritten by the next acquisition unless the caller copies it.
        /// </summary>
        private double[,] myData;
        /// <summary>
        /// Raw byte buffer of the serial readout, 3 bytes per sample, reallocated only when the
        /// expected length changes.
        /// </summary>
        private byte[] myDataRead;
        /// <summary>
        /// Grow-only chunk buffer of the serial readout, sized to the largest byte count seen
        /// waiting.
        /// </summary>
        private byte[] dataChunkRead;
        /// <summary>
        /// Nothing here signals this event, so WaitOne only pauses for its timeout between polls.
        /// </summary>
        private AutoResetEvent myEvent;
        private IHarpiaDaqLogger myLogger;


        public void EnableAIChannels(string channelEnableString)
        {
            AIChannels.Enable(channelEnableString);
        }
        /// <summary>
        /// Divides a 60 MHz base clock by Pwm + 1; with the default Pwm of 74 this gives 60000000 /
        /// 75 = 800000.
        /// </summary>
        public double ClockFrequency { get => 60000000 / ((double)Pwm + 1); }
        

        public double MaxClockFrequency
        {
            get
            {
                if (ClockSource == ClockChannel.InternalHarpia) return MaximalInternalClockFrequency();
                else return MaximalInternalClockFrequency();
            }
        }
        /// <summary>
        /// Requested samples per channel; the chunked acquisition overwrites it while splitting and
        /// restores it afterwards.
        /// </summary>
        public int DatapointsPerChannel { get; set; }

        private FTDI.FT_STATUS ftStatus;
        public FTDI FtdiDevice;

        /// <summary>
        /// C# resolves a call with no arguments to this overload rather than the optional-parameter
        /// one, so Initialize() opens the device in the synchronous mode.
        /// </summary>
        public void Initialize()
        {
            Initialize(true);
        }
        /// <summary>
        /// Opens the channel at Device.DataChannelNumber, resets the device, closes it and opens it
        /// again before configuring. Does nothing when already Connected.
        /// </summary>
        public void Initialize(bool isSync = false)
        {
            if (Connected) return;
            this.myLogger.LogEvent($"Harpia DAQ: Initializing {this.Device.DeviceName} ({this.Device.ProductType}, {this.Device.SerialNumber}, {this.Device.ProductNumber})");

            this.FtdiDevice = new FTDI();
            this.ftStatus = this.FtdiDevice.OpenByIndex((uint)this.Device.DataChannelNumber);
            this.FtdiDevice.ResetDevice();
            this.FtdiDevice.Close();
            this.ftStatus = this.FtdiDevice.OpenByIndex((uint)this.Device.DataChannelNumber);
            this.ftStatus = this.FtdiDevice.InTransferSize(UsbInTransferSize);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                throw new DaqException($"Error setting transfer size for USB IN request {ftStatus}");
            }

            if (isSync)
            {
                this.ftStatus = this.FtdiDevice.SetLatency(50);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    throw new DaqException($"Error setting latency {ftStatus}");
                }
                // Bit mode 0x00 resets the port's mode. In the synchronous branch, mode 0x40 then
                // selects the D2XX synchronous FIFO mode.
                this.ftStatus = this.FtdiDevice.SetBitMode(0xFF, 0x00);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    throw new DaqException($"Error while setting bit mode {this.Device.DataChannelNumber}.");
                }
                this.ftStatus = this.FtdiDevice.SetBitMode(0xFF, 0x40);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    throw new DaqException($"Error while setting bit mode {this.Device.DataChannelNumber}.");
                }
                // 256 (0x0100) is the D2XX RTS/CTS flow-control value.
                this.ftStatus = this.FtdiDevice.SetFlowControl(256, 0, 0);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    throw new DaqException($"Error while setting flow control.");
                }
            }
            else
            {
                this.ftStatus = this.FtdiDevice.SetLatency(50);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    throw new DaqException($"Error setting latency {ftStatus}");
                }
                this.ftStatus = this.FtdiDevice.SetBitMode(0xFF, 0x00);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    throw new DaqException($"Error while setting bit mode {this.Device.DataChannelNumber}.");
                }
                this.ftStatus = this.FtdiDevice.SetFlowControl(256, 0, 0);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    throw new DaqException($"Error while setting flow control.");
                }
            }

            // Both driver buffers are purged so no stale bytes precede the first acquisition; the
            // purge results are not checked.
            this.FtdiDevice.Purge((uint)FTDI.FT_PURGE.FT_PURGE_RX);
            this.FtdiDevice.Purge((uint)FTDI.FT_PURGE.FT_PURGE_TX);

            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                throw new DaqException($"Error while opening the FTDI channel {this.Device.DataChannelNumber}.");
            }
            else
            {
                this.Connected = true;
                if (this.Connected)
                {
                    try
                    {
                        // Connected is cleared while the channel collection is built, so a failing
                        // constructor leaves the object disconnected. The exception is only
                        // logged, and the success message below is still logged.
                        this.Connected = false;
                        this.AIChannels = new AIChannelCollection(this, myLogger, NumberOfChannels);
                        this.Connected = true;
                    }
                    catch (Exception ex)
                    {
                        myLogger.LogEvent("Harpia DAQ: Exception " + ex.Message);
                    }
                }
                this.myLogger.LogEvent("Harpia DAQ: Initialized successfully");
            }
        }

        /// <summary>
        /// Reflects only calls to SetLatency; Initialize writes 50 to the driver directly, which
        /// matches this default.
        /// </summary>
        public int Latency { get; private set; } = 50;
        public void SetLatency(int latency)
        {
            // The cast to byte keeps only the low 8 bits, so 300 becomes 44. Needs an open
            // FtdiDevice.
            this.ftStatus = this.FtdiDevice.SetLatency((byte)latency);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                throw new DaqException($"Error setting latency {ftStatus}");
            }
            this.Latency = latency;
        }


        /// <summary>
        /// Stored only; the unit receives it at the next arm, shifted left by 3 in byte 0 of the
        /// message.
        /// </summary>
        public void ConfigureStartTrigger(TriggerChannel triggerSource)
        {
            this.TriggerSource = triggerSource;
        }

        /// <summary>
        /// Clock source, edge and sample count are stored and reach the unit only when the next
        /// acquisition arms it.
        /// </summary>
        public void ConfigureSampleClock(ClockChannel clockSource, double clockFrequency, SampleClockActiveEdge clockActiveEdge, int datapointsPerChannel)
        {
            this.ClockSource = clockSource;
            this.ClockActiveEdge = clockActiveEdge;
            this.SetClockFrequency(clockFrequency);
            this.DatapointsPerChannel = datapointsPerChannel;
        }
        public void SetClockFrequency(double clockFrequency)
        {
            // Truncates toward zero: 1000 Hz gives 59999, and ClockFrequency then reports exactly
            // 1000; 1600 Hz gives 37499. SetPwm clamps small results.
            var pwm = (uint)(60000000 / clockFrequency - 1);
            SetPwm(pwm);
        }

        /// <summary>
        /// Table lookup keyed on the number of enabled channels; zero enabled channels falls
        /// through to 390.
        /// </summary>
        public double MaximalInternalClockFrequency()
        {
           switch(AIChannels.CountEnabled)
            {
                case 1: return 1600;
                case 2: return 990;
                case 3: return 715;
                case 4: return 560;
                case 5: return 460;
                case 6: return 390;
            }
            return 390;
        }

        /// <summary>
        /// Splits a request larger than MaxDatapoints into separate armed acquisitions and copies
        /// each into one array. For example, 20000000 points run as 16777215 and then 3222785.
        /// Since the chunk shapes differ, myData is reallocated for each chunk.
        /// </summary>
        private double[,] GetMultipleAcquisitionAnalogChannelsData(bool isSerialReadout = false)
        {
            var totalDatapoints = DatapointsPerChannel;
            var reading = new double[AIChannels.CountEnabled, DatapointsPerChannel];
            int start = 0;
            var remaining = this.DatapointsPerChannel;
            while (remaining > 0)
            {
                this.DatapointsPerChannel = (remaining > this.MaxDatapoints) ? this.MaxDatapoints : remaining;
                // Runs a full acquisition for this chunk, which refills myData; the copy must
                // finish before the next chunk overwrites it.
                this.GetAnalogChannelsData(isSerialReadout);
                for (int jx = 0; jx < this.myData.GetLength(1); jx++)
                {
                    for (int ix = 0; ix < this.myData.GetLength(0); ix++)
                    {
                        reading[ix, jx + start] = this.myData[ix, jx];
                    }
                }
                start += this.myData.GetLength(1);
                remaining -= this.myData.GetLength(1);
            }
            this.DatapointsPerChannel = totalDatapoints;
            return reading;
        }
        public double[,] GetAnalogChannelsData(bool isSerialReadout = false)
        {
            return GetAnalogChannelsData(new CancellationTokenSource().Token, isSerialReadout);
        }
        /// <summary>
        /// Chooses the readout path; both paths handle oversized requests, busy checks and timeouts
        /// themselves.
        /// </summary>
        public double[,] GetAnalogChannelsData(CancellationToken token, bool isSerialReadout = false)
        {
            if (isSerialReadout)
            {
                return this.GetAnalogChannelsDataSerialReadout();
            }
            return this.GetAnalogChannelsDataParallelReadout();
        }
        /// <summary>
        /// Gathers every raw byte into myDataRead first and decodes only after the full count has
        /// arrived.
        /// </summary>
        private double[,] GetAnalogChannelsDataSerialReadout()
        {
            try
            {
                if (this.DatapointsPerChannel > this.MaxDatapoints)
                {
                    return this.GetMultipleAcquisitionAnalogChannelsData(true);
                }

                // This exception is caught below, so a call made while busy returns an empty array
                // and does not throw.
                if (IsBusy) throw new DaqException("Acquisition invoked when device is busy. Check IsBusy flag before acquisition attempt");
                if (this.myEvent == null) this.myEvent = new AutoResetEvent(false);
                IsBusy = true;
                DateTime tParse = DateTime.Now;


                this.CreateChannelMap();

                if (this.myData == null) this.myData = new double[this.AIChannels.CountEnabled, this.DatapointsPerChannel];
                else
                {
                    if ((this.myData.GetLength(0) != this.AIChannels.CountEnabled) || (this.myData.GetLength(1) != this.DatapointsPerChannel))
                    {
                        this.myData = new double[this.AIChannels.CountEnabled, this.DatapointsPerChannel];
                    }
                }

                // Three bytes per sample; for example, 2 enabled channels × 1000 points needs 6000
                // bytes.
                var daqDataLength = 3 * this.AIChannels.CountEnabled * this.DatapointsPerChannel;
                if (this.myDataRead == null) this.myDataRead = new byte[daqDataLength];
                else
                {
                    if (this.myDataRead.Length != daqDataLength)
                    {
                        this.myDataRead = new byte[daqDataLength];
                    }
                }

                uint rxBytesAwaiting = 0;
                ulong inWord;
                uint inChannel;
                uint inRange;
                ulong probe;
                double sign;
                double converted;
                ulong position=0;
                // Samples seen so far, indexed by physical channel; it gives each decoded sample
                // its column.
                var count = new ulong[this.AIChannels.CountAvailable];
                int chunkCntr = 0;
                this.dataCntr = 0;

                this.OverheadTime = (DateTime.Now - tParse).TotalMilliseconds;
                tParse = DateTime.Now;
                Stopwatch sw = Stopwatch.StartNew();
                ArmDaqForAcquisition();


                // Loops until the exact byte count has been read; a device that stops early is
                // ended by the timeout branch.
                while (this.dataCntr != daqDataLength)
                {
                    var rxStatus = FtdiDevice.GetRxBytesAvailable(ref rxBytesAwaiting);
                    if (rxStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        throw new DaqException("FTDI GetRxBytesAwaiting not OK");
                    }
                    if ((DateTime.Now-tParse).TotalMilliseconds> this.AcquisitionTimeout)
                    {
                        myLogger.LogEvent($"Harpia DAQ: Timeout at GetAnalogChannelsData, retry {this.TimeoutRetries} of {TimeoutRetriesMax}");
                        myLogger.LogEvent($"Harpia DAQ: RxBytesWaiting {rxBytesAwaiting}, dataCntr {dataCntr} out of {3 * this.AIChannels.CountEnabled * this.DatapointsPerChannel}");
                        this.TimeoutRetries++;
                        this.IsBusy = false;
                        // IsBusy is cleared first so the recursive call passes the busy check;
                        // that call re-arms, and arming purges the driver buffers.
                        if (TimeoutRetries < TimeoutRetriesMax) return GetAnalogChannelsDataSerialReadout();
                        throw new TimeoutException();
                    }
                    if (rxBytesAwaiting == 0) continue;
                    if (dataChunkRead == null) dataChunkRead = new byte[rxBytesAwaiting];
                    else 
                    {
                        if (dataChunkRead.Length < rxBytesAwaiting)
                        {
                            dataChunkRead = new byte[rxBytesAwaiting];
                        }
                    }
                    uint bytesRead = 0;
                    // Requests a multiple of 3 so reads never split a sample: with 4096 bytes
                    // waiting it reads 4095 (1365 samples) and leaves 1 byte queued. Fewer than 3
                    // waiting reads nothing.
                    ftStatus = this.FtdiDevice.Read(dataChunkRead, (rxBytesAwaiting/3)*3, ref bytesRead);
                    Array.Copy(dataChunkRead, 0, myDataRead, this.dataCntr, bytesRead);
                    this.dataCntr += bytesRead;
                    if (bytesRead != 0) chunkCntr++;
                    myEvent.WaitOne(new TimeSpan(1000), true);
                }
                this.AcquisitionTime = sw.Elapsed.TotalMilliseconds;
                for (uint ix = 0; ix < daqDataLength; ix += 3)
                {

                    // Builds the 18-bit code: byte 2 gives bits 17-10, byte 1 gives bits 9-2, and
                    // the top two bits of byte 0 give bits 1-0. Byte 0 = 0xD6 yields channel 2,
                    // range code 6 and low bits 3.
                    inWord = (((ulong)myDataRead[ix + 2]) << 10) | (((ulong)myDataRead[ix + 1]) << 2) | (((uint)myDataRead[ix] & 0xC0) >> 6);
                    inChannel = (myDataRead[ix] & (uint)Mask.CHANNEL_MASK) >> (int)BitPosition.CHANNEL_BITS_POS;
                    inRange = myDataRead[ix] & (uint)(Mask.MUX_MASK | Mask.START_MASK | Mask.CLOCK_MASK);
                    sign = 1;
                    probe = (inWord & 0x3FFFF);
                    // These are the range codes whose SupportedRanges entries have a negative
                    // minimum, so the code is two's complement. For 0x20000, (~0x20000 & 0x3FFFF)
                    // + 1 = 131072, negated.
                    if (inRange == 7 || inRange == 6 || inRange == 3|| inRange ==2)
                    {
                        if ((probe & 0x20000)>0)
                        {
                            probe = (~probe & 0x3FFFF) + 1;
                            sign = -1;
                        }
                    }
                    // Scales by the range span (Item3): in range 6, -131072 / 262143 × 20 ≈ -10.0
                    // and 131071 / 262143 × 20 ≈ +10.0. Unipolar range 5 maps 0x3FFFF to 10.24.
                    converted = sign * probe / 0x3FFFF;
                    converted *= this.AIChannels[(int)inChannel].SupportedRanges[(int)inRange].Item3;
                    // Code 0 is the disabled entry with zero span; the exception is caught below
                    // and turns into an empty array.
                    if (inRange == 0) throw new DaqException("SoftSpan error");
                    // The channel field has 3 bits (0-7), but count has only CountAvailable
                    // entries, so codes above that are dropped. Samples beyond
                    // DatapointsPerChannel are dropped as well.
                    if (inChannel < count.Count())
                    {
                        position = count[inChannel];
                        count[inChannel]++;
                        if (position < (ulong)this.DatapointsPerChannel) this.myData[this.ChannelMap[inChannel], position] = converted;
                    }
                }
                sw.Stop();
                IsBusy = false;
                TimeoutRetries = 0; 
                return this.myData;
            }
            catch (TimeoutException)
            {
                myLogger.LogEvent("Harpia DAQ: Timeout exception at GetAnalogChannelsData");
                IsBusy = false;
                throw;
            }
            catch (Exception ex)
            {
                myLogger.LogEvent("Harpia DAQ: Exception at GetAnalogChannelsData: "+ex.Message);
                IsBusy = false;
                return new double[0, 0];
            }
        }
        /// <summary>
        /// Bytes received in the current acquisition; both readout methods reset it before arming.
        /// </summary>
        uint dataCntr = 0;
        /// <summary>
        /// Decodes each chunk as soon as it is read, so no full-size raw buffer is kept; a new
        /// chunk array is allocated on every read.
        /// </summary>
        private double[,] GetAnalogChannelsDataParallelReadout()
        {
            try
            {
                if (this.DatapointsPerChannel > this.MaxDatapoints)
                {
                    return this.GetMultipleAcquisitionAnalogChannelsData();
                }

                if (IsBusy) throw new DaqException("Acquisition invoked when device is busy. Check IsBusy flag before acquisition attempt");
                IsBusy = true;
                if (this.myEvent == null) this.myEvent = new AutoResetEvent(false);
                DateTime tParse = DateTime.Now;


                this.CreateChannelMap();

                if (this.myData == null) this.myData = new double[this.AIChannels.CountEnabled, this.DatapointsPerChannel];
                else
                {
                    if ((this.myData.GetLength(0) != this.AIChannels.CountEnabled) || (this.myData.GetLength(1) != this.DatapointsPerChannel))
                    {
                        this.myData = new double[this.AIChannels.CountEnabled, this.DatapointsPerChannel];
                    }
                }
                
                
                uint rxBytesAwaiting = 0, txBytesAwaiting = 0;
                byte[] outBytes;
                ulong inWord;
                uint inChannel;
                uint inRange;
                ulong probe;
                double sign;
                double converted;
                ulong position;
                var count = new ulong[this.AIChannels.CountAvailable];
                this.dataCntr = 0;

                this.OverheadTime = (DateTime.Now - tParse).TotalMilliseconds;
                tParse = DateTime.Now;
                Stopwatch sw = Stopwatch.StartNew();
                ArmDaqForAcquisition();

                while (dataCntr != 3 * this.AIChannels.CountEnabled * this.DatapointsPerChannel)
                {
                    var rxStatus = FtdiDevice.GetRxBytesAvailable(ref rxBytesAwaiting);
                    var txStatus = FtdiDevice.GetTxBytesWaiting(ref txBytesAwaiting);
                    if (rxStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        throw new DaqException("FTDI GetRxBytesAwaiting not OK");
                    }
                    if (txStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        throw new DaqException("FTDI GetTxBytesAwaiting not OK");
                    }
                    
                    if ((DateTime.Now - tParse).TotalMilliseconds > this.AcquisitionTimeout)
                    {
                        myLogger.LogEvent($"Harpia DAQ: Timeout at GetAnalogChannelsData, retry {this.TimeoutRetries} of {TimeoutRetriesMax}");
                        myLogger.LogEvent($"Harpia DAQ: RxBytesWaiting {rxBytesAwaiting}, dataCntr {dataCntr} out of {3 * this.AIChannels.CountEnabled * this.DatapointsPerChannel}");
                        this.TimeoutRetries++;
                        this.IsBusy = false;
                        if (TimeoutRetries < TimeoutRetriesMax) return GetAnalogChannelsDataParallelReadout();
                        throw new TimeoutException();
                    }
                    if (rxBytesAwaiting == 0) continue;
                    outBytes = new byte[rxBytesAwaiting];
                    uint bytesRead = 0;
                    // Unlike the serial path, a failed read here aborts the acquisition, which is
                    // then logged and returned as an empty array.
                    ftStatus = this.FtdiDevice.Read(outBytes, (rxBytesAwaiting/3)*3, ref bytesRead);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        throw new DaqException("Cannot read from FTDI");
                    }

                    dataCntr += bytesRead;

                    // bytesRead is a multiple of 3 because the request was rounded down, so ix + 2
                    // stays within the chunk.
                    for (uint ix = 0; ix < bytesRead; ix += 3)
                    {

                        inWord = (((ulong)outBytes[ix + 2]) << 10) | (((ulong)outBytes[ix + 1]) << 2) | (((uint)outBytes[ix] & 0xC0) >> 6);
                        inChannel = (outBytes[ix] & (uint)Mask.CHANNEL_MASK) >> (int)BitPosition.CHANNEL_BITS_POS;
                        inRange = outBytes[ix] & (uint)(Mask.MUX_MASK | Mask.START_MASK | Mask.CLOCK_MASK);
                        sign = 1;
                        probe = (inWord & 0x3FFFF);

                        if (inRange == 7 || inRange == 6 || inRange == 3 || inRange == 2)
                        {
                            if ((probe & 0x20000) > 0)
                            {
                                probe = (~probe & 0x3FFFF) + 1;
                                sign = -1;
                            }
                        }
                        converted = sign * probe / 0x3FFFF;
                        converted *= this.AIChannels[(int)inChannel].SupportedRanges[(int)inRange].Item3;
                        if (inRange == 0) throw new DaqException("SoftSpan error");
                        if (inChannel < count.Count())
                        {
                            position = count[inChannel];
                            count[inChannel]++;
                            if (position < (ulong)DatapointsPerChannel)
                            {
                                // Checks that the target row and column exist; samples for
                                // disabled channels (ChannelMap -1) are logged and skipped.
                                if (((ChannelMap[inChannel] >= 0) && (ChannelMap[inChannel] < myData.GetLength(0))) && ((int)position < myData.GetLength(1)))
                                {
                                    myData[ChannelMap[inChannel], position] = converted;
                                }
                                else
                                {
                                    myLogger.LogEvent($"SoftSpan {inRange}, channel {inChannel}");
                                    myLogger.LogEvent($"{ChannelMap[inChannel]} {position} {myData.GetLength(0)} {myData.GetLength(1)}");
                                }
                            }
                        }
                    }
                    myEvent.WaitOne(new TimeSpan(1000), true);
                }
                sw.Stop();
                this.AcquisitionTime = sw.Elapsed.TotalMilliseconds;
                IsBusy = false;
                TimeoutRetries = 0;
                return this.myData;
            }
            catch (TimeoutException)
            {
                myLogger.LogEvent("Harpia DAQ: Timeout exception at GetAnalogChannelsData");
                IsBusy = false;
                throw;
            }
            catch (Exception ex)
            {
                myLogger.LogEvent("Harpia DAQ: Exception at GetAnalogChannelsData: " + ex.Message);
                IsBusy = false;
                return new double[0,0];
            }
        }
        /// <summary>
        /// Builds the 10-byte arm message: byte 0 combines ClockSource at bit 0, TriggerSource
        /// shifted by 3 and ClockActiveEdge at bit 6. Bytes 1-3, 4-6 and 7-9 hold Pwm,
        /// DatapointsPerChannel and SoftSpan as big-endian 24-bit values, so Pwm 59999 (0xEA5F)
        /// gives 0x00, 0xEA, 0x5F.
        /// </summary>
        private void ArmDaqForAcquisition()
        {
            uint bytesAwaiting = 0;
            uint txBytesWaiting = 0;

            var data = new byte[10];

            data[9] = (byte)(this.AIChannels.SoftSpan & 0xFF);
            data[8] = (byte)((this.AIChannels.SoftSpan >> 8) & 0xFF);
            data[7] = (byte)((this.AIChannels.SoftSpan >> 16) & 0xFF);

            data[6] = (byte)(this.DatapointsPerChannel & 0xFF);
            data[5] = (byte)((this.DatapointsPerChannel >> 8) & 0xFF);
            data[4] = (byte)((this.DatapointsPerChannel >> 16) & 0xFF);

            data[3] = (byte)(this.Pwm & 0xFF);
            data[2] = (byte)((this.Pwm >> 8) & 0xFF);
            data[1] = (byte)((this.Pwm >> 16) & 0xFF);

            data[0] = (byte)((int)ClockSource + ((int)TriggerSource << 3) + ((int)ClockActiveEdge << (int)BitPosition.CLOCK_EDGE_BIT_POS));

            // Purges both directions and writes only if the driver then reports both queues empty;
            // otherwise it throws, and the caller turns that into an empty result.
            this.FtdiDevice.Purge((uint)(FTDI.FT_PURGE.FT_PURGE_RX | FTDI.FT_PURGE.FT_PURGE_TX));
            
            var rx = this.FtdiDevice.GetRxBytesAvailable(ref bytesAwaiting);
            var tx = this.FtdiDevice.GetTxBytesWaiting(ref txBytesWaiting);
            if (rx == FTDI.FT_STATUS.FT_OK && tx == FTDI.FT_STATUS.FT_OK && bytesAwaiting==0 && txBytesWaiting==0)
            {
                ftStatus = FtdiDevice.Write(data, data.Length, ref txBytesWaiting);
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    throw new DaqException("Cannot write config to FTDI");
                }
            }
            else
            {
                throw new DaqException($"Cannot send. {txBytesWaiting} txBytes, {bytesAwaiting} rxBytes");
            }
        }
        /// <summary>
        /// Filled only by GetDevices, which the Devices getter calls; LoadDevice reads it.
        /// </summary>
        private static List<DaqDeviceInformation> devices = new List<DaqDeviceInformation>();
        /// <summary>
        /// Pairs FTDI entries whose serial numbers differ only in a final "A" and "B". Serials S1A
        /// and S1B give the base S1 and one entry built with both list indices. Names Dev0, Dev1
        /// and so on follow discovery order, and the last two characters of the description are
        /// removed.
        /// </summary>
        private static void GetDevices()
        {
            uint numDevs = 0;
            FTDI.FT_STATUS ftStatus = 0;
            FTDI ftdiDevice = new FTDI();
            ftStatus = ftdiDevice.GetNumberOfDevices(ref numDevs);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                throw new DaqException("Error while getting number of FTDI devices");
            }
            FTDI.FT_DEVICE_INFO_NODE[] deviceInformationList = new FTDI.FT_DEVICE_INFO_NODE[numDevs];
            ftStatus = ftdiDevice.GetDeviceList(deviceInformationList);
            devices = new List<DaqDeviceInformation>();
            //Filter only for Harpia II channels (strong assumption that they exists)
            uint deviceNumber = 0;
            for (int i = 0; i < numDevs; i++)
            {
                var length = deviceInformationList[i].SerialNumber.Length;
                // Skips entries with an empty serial, which would otherwise make Substring(0, -1)
                // throw.
                if (length == 0) continue;
                var serialNumber = deviceInformationList[i].SerialNumber.Substring(0, length - 1);
                for (int j = 0; j < numDevs; j++)
                {
                    if ((deviceInformationList[i].SerialNumber == serialNumber + "A") && (deviceInformationList[j].SerialNumber == serialNumber + "B"))
                    {
                        devices.Add(new DaqDeviceInformation(deviceInformationList[i].Description.Substring(0, deviceInformationList[i].Description.Length - 2),
                           serialNumber,
                           GetProductNumber(serialNumber, deviceInformationList[i].Description.Substring(0, deviceInformationList[i].Description.Length - 2)),
                           $"Dev{deviceNumber}",
                           i, j)
                        {
                            DeviceType = (int)deviceInformationList[i].Type
                        });
                        deviceNumber++;
                    }
                }
            }
        }
        /// <summary>
        /// Maps the trimmed description to a part number; any other description yields "unknown".
        /// </summary>
        private static string GetProductNumber(string serialNumber, string description)
        {
            switch (description)
            {
                case "Harpia DAQ": return "E04-561-02";
            }
            return "unknown";
        }

        /// <summary>
        /// Changed only through SetPwm, which keeps it at 59 or above; the default 74 corresponds
        /// to 800000.
        /// </summary>
        private uint Pwm { get; set; } = 74;
        private void SetPwm(uint pwm)
        {
            // Clamps to MinimalPwm, so the highest reachable ClockFrequency is 60000000 / 60 =
            // 1000000.
            Pwm = (pwm >= MinimalPwm())?pwm:MinimalPwm();
        }
        private uint MinimalPwm()
        {
            return 59;
        }
        private int[] ChannelMap;
        /// <summary>
        /// Maps each physical channel to a compacted data row in physical order, with -1 for
        /// disabled channels. For example, enabling CH1, CH3 and CH4 gives [-1, 0, -1, 1, 2, -1].
        /// </summary>
        private void CreateChannelMap()
        {
            this.ChannelMap = new int[this.AIChannels.CountAvailable];
            int enabledCntr = 0;
            for (int ix = 0; ix < this.AIChannels.CountAvailable; ix++)
            {
                if (this.AIChannels[ix].IsEnabled)
                {
                    this.ChannelMap[ix] = enabledCntr;
                    enabledCntr++;
                }
                else
                {
                    this.ChannelMap[ix] = -1;
                }
            }
        }
        /// <summary>
        /// The null-conditional calls make this do nothing if Initialize never created FtdiDevice.
        /// Otherwise it resets the device, returns the bit mode to 0x00 and closes the port.
        /// </summary>
        public void Dispose()
        {
            this.FtdiDevice?.ResetDevice();
            this.FtdiDevice?.SetBitMode(0xFF, 0x00);
            this.FtdiDevice?.Close();
        }
        public class AIChannelCollection
        {
            List<AIChannel> aiChannels;
            IHarpiaDaqLogger myLogger;
            HarpiaDaq myDaq;
            public AIChannel this[int index]
            {
                get { return aiChannels[index]; }
                set { aiChannels[index] = value; }
            }
            /// <summary>
            /// Parses only the last character, so "AI3", "CH3" and "3" all select index 3 and
            /// "CH12" selects 2. A non-digit last character returns null; an index of 6 or more
            /// throws.
            /// </summary>
            public AIChannel this[string channelString]
            {
                get
                {
                    if (Int32.TryParse(channelString.Last().ToString(), out int index))
                    {
                        return aiChannels[index];
                    }
                    return null;
                }
            }

            public int CountAvailable { get => aiChannels.Count; }
            /// <summary>
            /// Recomputed on each access from the current IsEnabled flags.
            /// </summary>
            public int CountEnabled { get => aiChannels.Where(ix => ix.IsEnabled).ToList().Count; }

            public AIChannelCollection(HarpiaDaq _myDaq, IHarpiaDaqLogger _myLogger, int numberOfChannels)
            {


                this.myDaq = _myDaq;
                this.myLogger = _myLogger;
                this.aiChannels = new List<AIChannel>();
                for (int ix = 0; ix < numberOfChannels; ix++)
                {
                    this.aiChannels.Add(new AIChannel(this.myDaq, myLogger) { PhysicalChannel = $"CH{ix}" });
                }               
            }
            /// <summary>
            /// Works inversely to Enable: it enables every channel at range 6, then disables the
            /// listed ones.
            /// </summary>
            public void Disable(string channelEnableString)
            {
                foreach (var channel in this.aiChannels)
                {
                    channel.Enable();
                }
                channelEnableString = Regex.Replace(channelEnableString, @"\s+", "");
                foreach (var channel in channelEnableString.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (Int32.TryParse(channel.Last().ToString(), out int index))
                    {
                        this[index].Disable();
                    }
                }
            }
            /// <summary>
            /// Disables every channel, then enables the listed ones at range 6, discarding any
            /// ranges set earlier. "AI0, AI2;AI5" loses its spaces and splits into CH0, CH2 and
            /// CH5; an empty string leaves all disabled.
            /// </summary>
            public void Enable(string channelEnableString)
            {
                foreach (var channel in this.aiChannels)
                {
                    channel.Disable();
                }
                if (channelEnableString == "") return;
                channelEnableString = Regex.Replace(channelEnableString, @"\s+", "");
                foreach (var channel in channelEnableString.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (Int32.TryParse(channel.Last().ToString(), out int index))
                    {
                        this[index].Enable();
                    }
                }
            }
            public override string ToString()
            {
                List<bool> isEnabled = new List<bool>();
                for (int ix = 0; ix < CountAvailable; ix++)
                {
                    isEnabled.Add(this[ix].IsEnabled);
                }
                // Lists enabled channels by index, for example "AI0,AI2"; the result is empty when
                // none is enabled.
                return String.Join(",", isEnabled.Select((ix, ii) => (ix) ? ($"AI{ii}") : "").Where(ix => ix != ""));
            }
            /// <summary>
            /// Packs each channel's 3-bit range code with channel 0 in bits 0-2 and channel 5 in
            /// bits 15-17, so 18 bits fill the three arm bytes. Only CH1 at range 6 gives 6
            /// &lt;&lt; 3 = 48.
            /// </summary>
            protected internal int SoftSpan
            {
                get
                {
                    int softSpan = 0;
                    for (int ix = 0; ix < this.aiChannels.Count; ix++)
                    {
                        softSpan <<= 3;
                        softSpan += aiChannels[this.aiChannels.Count - ix - 1].RangeIndex;
                    }
                    return softSpan;
                }
            }


        }
        public class AIChannel
        {
            HarpiaDaq myDaq;
            IHarpiaDaqLogger myLogger;

            protected internal string PhysicalChannel { get; set; }
            /// <summary>
            /// Indexed by the range code that is sent in SoftSpan and returned in each sample; each
            /// tuple is (minimum, maximum, span). Entry 0 marks a disabled channel.
            /// </summary>
            public List<Tuple<double, double, double>> SupportedRanges = new List<Tuple<double, double, double>>
                {
                    new Tuple<double, double, double>(0, 0, 0),
                    new Tuple<double, double, double>(0, 5.12, 5.12),
                    new Tuple<double, double, double>(-5, 5, 10.0),
                    new Tuple<double, double, double>(-5.12, 5.12, 10.24),
                    new Tuple<double, double, double>(0, 10.00, 10.00),
                    new Tuple<double, double, double>(0, 10.24, 10.24),
                    new Tuple<double, double, double>(-10.0, 10, 20.00),
                    new Tuple<double, double, double>(-10.24, 10.24, 20.48)
                };
            /// <summary>
            /// RangeIndex defaults to 0, which matches IsEnabled being false.
            /// </summary>
            public AIChannel(HarpiaDaq _myDaq, IHarpiaDaqLogger _myLogger)
            {
                IsEnabled = false;
                myDaq = _myDaq;
                myLogger = _myLogger;
            }
            public void Enable()
            {
                // Range code 6 is the -10 to 10 entry.
                SetRange(6);
            }
            public void Disable()
            {
                SetRange(0);
            }
            /// <summary>
            /// Accepts codes 0 to 7; code 0 disables the channel. A new range reaches the unit at
            /// the next arm, when SoftSpan is read.
            /// </summary>
            public bool SetRange(int rangeIndex)
            {
                if (rangeIndex < 0 || rangeIndex >= SupportedRanges.Count)
                {
                    throw new DaqException($"Incorrect range index given ({rangeIndex}), supported values from 0 to {SupportedRanges.Count - 1}");
                }
                
                RangeIndex = rangeIndex;
                IsEnabled = RangeIndex != 0;
                MinimumValue = SupportedRanges[RangeIndex].Item1;
                MaximumValue = SupportedRanges[RangeIndex].Item2;
                return true;
            }
            /// <summary>
            /// Uses exact double comparison: (-5, 5) selects code 2, while (-5, 5.12) matches
            /// nothing, returns false and leaves the channel unchanged.
            /// </summary>
            public bool SetRange(double minimumValue, double maximumValue)
            {
                for (int ix = 0; ix < SupportedRanges.Count; ix++)
                {
                    if ((SupportedRanges[ix].Item1 == minimumValue) && (SupportedRanges[ix].Item2 == maximumValue))
                    {
                        SetRange(ix);
                        return true;
                    }
                }
                return false;
            }

            protected internal int RangeIndex { get; private set; }
            public bool IsEnabled { get; private set; }
            public double MinimumValue { get; private set; }
            public double MaximumValue { get; private set; }
        }
    }
}
