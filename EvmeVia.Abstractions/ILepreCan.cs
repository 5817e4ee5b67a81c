/*
 * Declares a disposable message link with explicit Connect and Disconnect, and Connect and
 * Disconnect each return a bool. Callers can send raw messages by identifier, run request/response
 * exchanges, and read or write registers. Registers are addressed by base id, register address and
 * an optional index. Separate retry counts and timeouts are settable for register reads and
 * writes.
 */
using System;

namespace EvmeVia.Abstractions
{
    public interface ILepreCan : IDisposable
    {
        bool Connect();

        bool Disconnect();

        bool Connected { get; }

        int Id { get; }

        int GetRegisterRetries { get; set; }

        double GetRegisterTimeout { get; set; }

        int SetRegisterRetries { get; set; }

        double SetRegisterTimeout { get; set; }

        void SendMessage(uint id, byte[] data);

        /// <summary>
        /// Results come back as a tuple of a bool, a byte and a byte array, so the outcome is
        /// returned as a value rather than through an out parameter.
        /// </summary>
        Tuple<bool, byte, byte[]> SendMessageAndWaitForReponse(int baseId, FrameType frameType, byte[] data);

        Tuple<bool, byte, byte[]> GetBroadcastMessage(int baseId, byte[] data);

        /// <summary>
        /// Register writes have overloads for four raw bytes or a uint. The index is a nullable
        /// int, so callers may pass null when no index applies.
        /// </summary>
        bool SetRegister(int baseId, int registerAddress, int? index, byte[] data4Bytes);

        bool SetRegister(int baseId, int registerAddress, int? index, uint dataInteger);

        Tuple<bool, byte[]> SetRegisterAndWaitForResponse(int baseId, int registerAddress, int? index, byte[] data4bytes);

        Tuple<bool, byte[]> SetRegisterAndWaitForResponse(int baseId, int registerAddress, int? index, uint dataInteger);

        Tuple<bool, byte[]> SetRegisterAndWaitForResponse(int baseId, int registerAddress, int? index, float dataFloat);

        Tuple<bool, byte[]> GetRegister(int baseId, int registerAddress, int? index);

        Tuple<bool, byte[]> GetRegister(int baseId, int registerAddress, int? index, uint dataInteger);

        Tuple<bool, byte[]> GetBroadcastRegister(int baseId, int registerAddress, int? index);
    }
}
