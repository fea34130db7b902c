/*
 * Declares the shared enumerations for connection mode, command outcome, firmware upload progress
 * and upload errors, plus a plain struct describing one firmware image.
 */
using System;
using System.Timers;
using System.Runtime.CompilerServices;
using System.Windows;

namespace MiriTra 
{
    public enum CommState 
    {
        CommDisconnected,
        CommSerial,
        CommEthernet,
        CommUSB,
        CommConfigured,
        CommSimulation
    }
	
    public enum CommResult 
    {
        CmdGood, //Command successfully sent and received.
        CmdErr,
        CmdTimeout,
        CmdNotSupported,
        CmdNotConnected
    }

	public enum FirmwareErrorCodes 
	{
		/// <summary>
		/// Pinned to zero, so a default or unset value reads as no error; the following codes count
		/// up from 1.
		/// </summary>
		NoError = 0,	//All is well
		FileLoadError,	//Failed to read file (probably corrupt or invalid file type)
		BootloaderNotResponding, //Failed to enter the bootloader
		PortOpenFail, //Failed to open the directport module
		UploadInterrupted
	};

	public enum FirmwareUploadStates
	{
		WaitingForBootloader,
		UploadingFile,
		VerifyingFile,
		UploadRetry,
		UploadComplete,
		UploadFailed
	};

	/// <summary>
	/// As a struct it copies by value, and a default instance has null strings, revision 0 and
	/// bIsRecoveryImage false.
	/// </summary>
	public struct FirmwareDescriptorTable
	{
        public String fwName;
        public ushort fwRevision;
        public String fwDescription;
        public Boolean bIsRecoveryImage;
	}

}
