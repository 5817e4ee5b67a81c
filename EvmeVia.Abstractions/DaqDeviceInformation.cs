/*
 * Holds one device's identity: six values fixed by the constructor and a DeviceType that can be
 * set later.
 */
namespace EvmeVia.Abstractions
{
    public class DaqDeviceInformation
    {
        public DaqDeviceInformation(string productType, string serialNumber, string productNumber, string deviceName, int dataChannelNumber, int secondChannelNumber)
        {
            ProductType = productType;
            SerialNumber = serialNumber;
            ProductNumber = productNumber;
            DeviceName = deviceName;
            DataChannelNumber = dataChannelNumber;
            SecondChannelNumber = secondChannelNumber;
        }

        public string ProductType { get; }
        public string SerialNumber { get; }
        public string ProductNumber { get; }
        public string DeviceName { get; }
        public int DataChannelNumber { get; }
        public int SecondChannelNumber { get; }
        public int DeviceType { get; set; }

        /// <summary>
        /// Returning DeviceName makes a device appear by its name wherever it is turned into text,
        /// such as in a list.
        /// </summary>
        public override string ToString() => DeviceName;
    }
}
