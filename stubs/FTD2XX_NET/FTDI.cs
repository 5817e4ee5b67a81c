// Stand-in for FTDI's managed D2XX wrapper (FTD2XX_NET) and the six-channel acquisition card behind
// it, written from HarpiaDaq's calls: it holds only what HarpiaDaq calls. What is attached is set
// process-wide in AttachedDevices and InputVoltages. On a machine with the real driver, reference
// FTDI's FTD2XX_NET.dll instead of this project.
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND
        }

        [Flags]
        public enum FT_PURGE
        {
            FT_PURGE_RX = 1,
            FT_PURGE_TX = 2
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_2232H
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber;
            public string Description;
            public FT_DEVICE Type;
        }

        /// <summary>
        /// The channels attached to the machine; by default one card, that is its A and B channels.
        /// </summary>
        public static List<FT_DEVICE_INFO_NODE> AttachedDevices = new List<FT_DEVICE_INFO_NODE>
        {
            new FT_DEVICE_INFO_NODE { SerialNumber = "HD000001A", Description = "Harpia DAQ A", Type = FT_DEVICE.FT_DEVICE_2232H },
            new FT_DEVICE_INFO_NODE { SerialNumber = "HD000001B", Description = "Harpia DAQ B", Type = FT_DEVICE.FT_DEVICE_2232H }
        };

        /// <summary>
        /// The voltage on each of the card's six analog inputs.
        /// </summary>
        public static double[] InputVoltages = { 1.25, -2.5, 3.75, -4.0, 0.5, 4.75 };

        // Span of each range code, as in the card's SoftSpan table; codes 2, 3, 6 and 7 are bipolar.
        private static readonly double[] Spans = { 0, 5.12, 10.0, 10.24, 10.0, 10.24, 20.0, 20.48 };
        private static readonly bool[] Bipolar = { false, false, true, true, false, false, true, true };

        private bool isOpen;
        private readonly List<byte> rxQueue = new List<byte>();

        public FT_STATUS GetNumberOfDevices(ref uint numberOfDevices)
        {
            numberOfDevices = (uint)AttachedDevices.Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] deviceList)
        {
            for (int ix = 0; ix < deviceList.Length && ix < AttachedDevices.Count; ix++)
            {
                deviceList[ix] = AttachedDevices[ix];
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            if (index >= AttachedDevices.Count) return FT_STATUS.FT_DEVICE_NOT_FOUND;
            isOpen = true;
            rxQueue.Clear();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            var status = Status();
            isOpen = false;
            return status;
        }

        public FT_STATUS ResetDevice() => Status();
        public FT_STATUS InTransferSize(uint transferSize) => Status();
        public FT_STATUS SetLatency(byte latency) => Status();
        public FT_STATUS SetBitMode(byte mask, byte bitMode) => Status();
        public FT_STATUS SetFlowControl(ushort flowControl, byte xon, byte xoff) => Status();

        public FT_STATUS Purge(uint purgeMask)
        {
            if (isOpen && (purgeMask & (uint)FT_PURGE.FT_PURGE_RX) != 0) rxQueue.Clear();
            return Status();
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxBytes)
        {
            rxBytes = (uint)rxQueue.Count;
            return Status();
        }

        public FT_STATUS GetTxBytesWaiting(ref uint txBytes)
        {
            txBytes = 0;
            return Status();
        }

        /// <summary>
        /// Takes the 10-byte config frame and, as the card does, queues the acquisition: for each
        /// point one 3-byte sample per channel enabled in SoftSpan, in channel order.
        /// </summary>
        public FT_STATUS Write(byte[] data, int bytesToWrite, ref uint bytesWritten)
        {
            bytesWritten = 0;
            if (!isOpen) return FT_STATUS.FT_INVALID_HANDLE;
            int points = (data[4] << 16) | (data[5] << 8) | data[6];
            int softSpan = (data[7] << 16) | (data[8] << 8) | data[9];
            var sample = new List<byte>();
            for (int channel = 0; channel < InputVoltages.Length; channel++)
            {
                int range = (softSpan >> (3 * channel)) & 0x7;
                if (range == 0) continue;
                int code = (int)Math.Round(InputVoltages[channel] / Spans[range] * 0x3FFFF);
                code = Bipolar[range] ? Math.Clamp(code, -0x20000, 0x1FFFF) : Math.Clamp(code, 0, 0x3FFFF);
                code &= 0x3FFFF;
                sample.Add((byte)(((code & 0x3) << 6) | (channel << 3) | range));
                sample.Add((byte)(code >> 2));
                sample.Add((byte)(code >> 10));
            }
            var samples = new byte[points * sample.Count];
            for (int ix = 0; ix < samples.Length; ix++)
            {
                samples[ix] = sample[ix % sample.Count];
            }
            rxQueue.AddRange(samples);
            bytesWritten = (uint)bytesToWrite;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(byte[] buffer, uint bytesToRead, ref uint bytesRead)
        {
            bytesRead = 0;
            if (!isOpen) return FT_STATUS.FT_INVALID_HANDLE;
            bytesRead = Math.Min(bytesToRead, (uint)rxQueue.Count);
            rxQueue.CopyTo(0, buffer, 0, (int)bytesRead);
            rxQueue.RemoveRange(0, (int)bytesRead);
            return FT_STATUS.FT_OK;
        }

        private FT_STATUS Status() => isOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_INVALID_HANDLE;
    }
}
