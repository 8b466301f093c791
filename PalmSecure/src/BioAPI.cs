using System;

namespace PalmSecure
{
	/// <summary>
	/// BioAPI_GUI_STREAMING_CALLBACK: the sensor hands one frame of its picture.
	/// </summary>
	/// <returns>0 to go on</returns>
	public delegate uint DNET_BioAPI_GUI_STREAMING_CALLBACK(
		object GuiStreamingCallbackCtx,
		uint Width,
		uint Height,
		byte[] Bitmap
		);

	/// <summary>
	/// BioAPI_GUI_STATE_CALLBACK: the sensor tells its state, a message and its progress, and asks
	/// for a response.
	/// </summary>
	/// <returns>0 to go on</returns>
	public delegate uint DNET_BioAPI_GUI_STATE_CALLBACK(
		object GuiStateCallbackCtx,
		uint GuiState,
		out byte Response,
		uint Message,
		byte Progress
		);

	/// <summary>
	/// BioAPI_BIR_HEADER
	/// </summary>
	public class DNET_BioAPI_BIR_HEADER
	{
		public uint Length { get; set; }
	}

	/// <summary>
	/// BioAPI_BIR
	/// </summary>
	public class DNET_BioAPI_BIR
	{
		public DNET_BioAPI_BIR_HEADER Header { get; set; }
		public byte[] BiometricData { get; set; }
	}

	/// <summary>
	/// A failure inside a wrapper call: 100 for system exceptions, 200 for argument errors, 300
	/// for memory and 400 for everything else.
	/// </summary>
	public class PalmSecureException : Exception
	{
		public int Code { get; }

		public PalmSecureException(int code, Exception inner)
			: base("PalmSecure error " + code + ": " + inner.Message, inner)
		{
			Code = code;
		}
	}
}
