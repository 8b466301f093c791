using System;
using System.Runtime.InteropServices;

namespace PalmSecure
{
	public partial class PalmSecureIf
	{
		/// <summary>
		/// BioAPI_DATA
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		unsafe struct NativeData
		{
			public uint Length;
			public byte* Data;
		}

		/// <summary>
		/// BioAPI_GUI_BITMAP
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		unsafe struct NativeGuiBitmap
		{
			public uint Width;
			public uint Height;
			public NativeData* Bitmap;
		}

		// Delegates for Native
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		unsafe delegate uint Wrap_GUI_STREAMING_CALLBACK(
			void* GuiStreamingCallbackCtx,
			NativeGuiBitmap* Bitmap
			);

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		unsafe delegate uint Wrap_GUI_STATE_CALLBACK(
			void* GuiStateCallbackCtx,
			uint GuiState,
			byte* Response,
			uint Message,
			byte Progress,
			NativeGuiBitmap* SampleBuffer
			);

		/// <summary>
		/// The three native structures start zeroed, so that SetGUICallbacks can write into them
		/// and ReleaseResources frees them.
		/// </summary>
		unsafe public PalmSecureIf()
		{
			ntvGuiStreamingCB = (NativeGuiStreamingCB*)NativeLib.New((ulong)sizeof(NativeGuiStreamingCB));
			ntvGuiStateCB = (NativeGuiStateCB*)NativeLib.New((ulong)sizeof(NativeGuiStateCB));
			ntvPopulation = (NativePopulation*)NativeLib.New((ulong)sizeof(NativePopulation));
		}

		/// <summary>
		/// Called by the sensor: hands the frame on to the stored delegate with its stored context.
		/// </summary>
		unsafe private uint Managed_GUI_STREAMING_CALLBACK(
			void* GuiStreamingCallbackCtx,
			NativeGuiBitmap* Bitmap
			)
		{
			if (delegateGuiStreamingCallback == null)
			{
				return 0;
			}
			uint width = 0;
			uint height = 0;
			byte[] pixels = new byte[0];
			if (Bitmap != null)
			{
				width = Bitmap->Width;
				height = Bitmap->Height;
				if (Bitmap->Bitmap != null && Bitmap->Bitmap->Data != null)
				{
					pixels = new byte[Bitmap->Bitmap->Length];
					Marshal.Copy((IntPtr)Bitmap->Bitmap->Data, pixels, 0, pixels.Length);
				}
			}
			return delegateGuiStreamingCallback(ctxGuiStreamingCallback, width, height, pixels);
		}

		/// <summary>
		/// Called by the sensor: hands the state on to the stored delegate with its stored context,
		/// and gives the sensor the delegate's response.
		/// </summary>
		unsafe private uint Managed_GUI_STATE_CALLBACK(
			void* GuiStateCallbackCtx,
			uint GuiState,
			byte* Response,
			uint Message,
			byte Progress,
			NativeGuiBitmap* SampleBuffer
			)
		{
			if (delegateGuiStateCallback == null)
			{
				return 0;
			}
			uint ret = delegateGuiStateCallback(ctxGuiStateCallback, GuiState, out byte response, Message, Progress);
			if (Response != null)
			{
				*Response = response;
			}
			return ret;
		}

		/// <summary>
		/// The wrapper's own native memory (Marshal's allocation) and the sensor's native library.
		/// </summary>
		unsafe static class NativeLib
		{
			private const string PVAPI = "PvAPI";

			/// <summary>
			/// Zeroed memory of the given size.
			/// </summary>
			public static void* New(ulong size)
			{
				byte* p = (byte*)Marshal.AllocHGlobal((IntPtr)(long)size);
				for (ulong i = 0; i < size; ++i)
				{
					p[i] = 0;
				}
				return p;
			}

			public static void Delete(void* p, ulong size)
			{
				Marshal.FreeHGlobal((IntPtr)p);
			}

			/// <summary>
			/// Frees the sample portion that the population holds, and leaves it empty.
			/// </summary>
			public static void FreePopulation(NativePopulation* population)
			{
				if (population->pSamplePortion != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(population->pSamplePortion);
					population->pSamplePortion = IntPtr.Zero;
				}
				population->Length = 0;
			}

			[DllImport(PVAPI, EntryPoint = "BioAPI_ModuleDetach", CallingConvention = CallingConvention.StdCall)]
			public static extern uint Native_BioAPI_ModuleDetach(uint ModuleHandle);

			[DllImport(PVAPI, EntryPoint = "BioAPI_FreeBIRHandle", CallingConvention = CallingConvention.StdCall)]
			public static extern uint Native_BioAPI_FreeBIRHandle(uint ModuleHandle, Int32 BIRHandle);

			[DllImport(PVAPI, EntryPoint = "BioAPI_SetGUICallbacks", CallingConvention = CallingConvention.StdCall)]
			public static extern uint Native_BioAPI_SetGUICallbacks(
				uint ModuleHandle,
				void* GuiStreamingCallback,
				void* GuiStreamingCallbackCtx,
				void* GuiStateCallback,
				void* GuiStateCallbackCtx
				);

			[DllImport(PVAPI, EntryPoint = "PvAPI_ApAuthenticate", CallingConvention = CallingConvention.StdCall)]
			public static extern uint Native_PvAPI_ApAuthenticate(sbyte* Key);

			[DllImport(PVAPI, EntryPoint = "PvAPI_SetProfile", CallingConvention = CallingConvention.StdCall)]
			public static extern uint Native_PvAPI_SetProfile64(uint ModuleHandle, ulong dwFlag, sbyte* dwParam1);

			[DllImport(PVAPI, EntryPoint = "PvAPI_SetProfile", CallingConvention = CallingConvention.StdCall)]
			public static extern uint Native_PvAPI_SetProfile64(uint ModuleHandle, ulong dwFlag, ulong dwParam1);

			[DllImport(PVAPI, EntryPoint = "PvAPI_Sense", CallingConvention = CallingConvention.StdCall)]
			public static extern uint Native_PvAPI_Sense(
				uint ModuleHandle,
				uint Timeout,
				uint Interval,
				uint CheckRetryInterval,
				uint CheckRetryCount
				);
		}
	}
}
