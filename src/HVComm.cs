/*
 * Declares communicator states, send/receive outcomes, and firmware upload states and error codes.
 * Two carriers build on them: a fixed status report for the UI, and event arguments holding a
 * 128-byte packet copy with its result and state.
 */
using System;
using System.Windows.Forms;
using System.Threading;

/// Defines the various states the communicator could be in
public enum CommState { Invalid = -1, Idle, AwaitingAck, AwaitingResponse, AwaitingCounter, DataReady };

/// Defines possible outcomes of send/receive communication
public enum CommResult
{
    /// <summary>
    /// With None at -1, the following outcomes number from zero, so Success is 7.
    /// </summary>
    None = -1,
    BadHeader,
    BadData,
    BadChecksum,
    Timeout,
    UnResponsive,
    NoAck,
    BufferOverrun,
    Success
};

public enum FirmwareUploadStates { FIRMWARE_IDLE = 0, FIRMWARE_RUNNING, FIRMWARE_ERROR };

/// <summary>
/// Codes run 0 to 5 in listed order; the invalid code is set to -1 though listed last.
/// </summary>
public enum FirmwareErrorCodes { FIRMWARE_NO_ERROR = 0, FIRMWARE_CHECKSUM_ERROR, FIRMWARE_DEVICE_ERROR, FIRMWARE_TIMEOUT_ERROR, FIRMWARE_ABORT_ERROR, FIRMWARE_GENERIC_ERROR, FIRMWARE_INVALID_ERROR = -1 };

namespace MiriTra
{
	/// Structure of data sent to the UI telling it the status of firmware uploads
	public struct FirmwareStatusReport
	{
		public readonly Int32 PercentComplete;
		public readonly Int32 SecondsRemaining;
		public readonly FirmwareUploadStates UploadState;
		public readonly FirmwareErrorCodes ErrorCode;
		public readonly String genericMsg;

		public FirmwareStatusReport(Int32 percent, Int32 remaining, FirmwareUploadStates state, FirmwareErrorCodes err, string msg)
		{
			this.PercentComplete = percent;
			this.SecondsRemaining = remaining;
			this.UploadState = state;
			this.ErrorCode = err;
			this.genericMsg = msg;

		}

	};

	public class PacketEventArgs : EventArgs
	{
		public byte[] data;
		public CommResult result;
		public CommState state;
		public PacketEventArgs(ref byte[] _buf, CommResult _result, CommState _state)
		{
			// Copying into a fresh buffer keeps the event data apart from the caller's buffer. A
			// _buf under 128 bytes makes Array.Copy throw.
			data = new byte[128];
			Array.Copy (_buf, data, 128);
			result = _result;
			state = _state;
		}
	}
}
