using System;
using System.Runtime.InteropServices;
using PalmSecure.util;
namespace PalmSecure
{
	/// <summary>
	/// </summary>
	public partial class PalmSecureIf:
				IDisposable
	{


		// Delegate
		private DNET_BioAPI_GUI_STREAMING_CALLBACK delegateGuiStreamingCallback = null;
		private DNET_BioAPI_GUI_STATE_CALLBACK delegateGuiStateCallback = null;

		// Context
		private Object ctxGuiStreamingCallback = null;
		private Object ctxGuiStateCallback = null;

		// GChandle
		private bool gchStreamingCBCheckFlg = false;
		/// <summary>
		/// The handle keeps the wrapper delegate reachable so the function pointer taken from it
		/// stays callable from native code. The flag records whether the handle is allocated,
		/// because GCHandle.Free on an unallocated handle throws InvalidOperationException.
		/// </summary>
		private GCHandle gchDelegateStreamingCB;
		private bool gchStateCBCheckFlg = false;
		private GCHandle gchDelegateStateCB;

		// Native structure
		/// <summary>
		/// Native callback structure
		/// </summary>
        [StructLayout(LayoutKind.Sequential)]
        unsafe struct NativeGuiStreamingCB
    	{
			/// <exclude/>
			public IntPtr pMethodName;
		}
		/// <summary>
		/// Native callback structure
		/// </summary>
        [StructLayout(LayoutKind.Sequential)]
        unsafe struct NativeGuiStateCB
    	{
			/// <exclude/>
			public IntPtr pMethodName;
		}
		/// <summary>
		/// Native callback structure
		/// </summary>
        [StructLayout(LayoutKind.Sequential)]
        unsafe struct NativePopulation
    	{
			/// <exclude/>
			public IntPtr pSamplePortion;
            /// <summary>
            /// With an IntPtr followed by a uint, sizeof(NativePopulation) is 16 in a 64-bit
            /// process (8 + 4 + 4 padding) and 8 in a 32-bit one.
            /// </summary>
            public uint Length;
		}

        // Pointer to native strcture
        private unsafe NativeGuiStreamingCB* ntvGuiStreamingCB = null;
        private unsafe NativeGuiStateCB* ntvGuiStateCB = null;
        private unsafe NativePopulation* ntvPopulation = null;

        /// <summary>
        /// destructor
        /// </summary>
        unsafe private void ReleaseResources(
            )
		{
            // Each flag is reset after Free, so a second call, or a call after
            // DNET_BioAPI_ModuleDetach, frees nothing twice.
            if (gchStreamingCBCheckFlg)
			{
               	gchDelegateStreamingCB.Free();
				gchStreamingCBCheckFlg = false;
			}
            if (gchStateCBCheckFlg)
			{
               	gchDelegateStateCB.Free();
				gchStateCBCheckFlg = false;
			}

			if(ntvGuiStreamingCB != null){
                // The size passed equals the pointer size: 8 bytes in a 64-bit process, 4 in a
                // 32-bit one.
                NativeLib.Delete(ntvGuiStreamingCB, (ulong)sizeof(NativeGuiStreamingCB));
                ntvGuiStreamingCB = null;
            }
			if(ntvGuiStateCB != null){
                NativeLib.Delete(ntvGuiStateCB, (ulong)sizeof(NativeGuiStateCB));
                ntvGuiStateCB = null;
            }
			if(ntvPopulation != null){
                // FreePopulation is handed the struct while it is still allocated; only afterwards
                // does Delete release the struct's own memory.
                NativePopulation* pDel = ntvPopulation;
                NativeLib.FreePopulation(pDel);
                NativeLib.Delete(pDel, (ulong)sizeof(NativePopulation));
                ntvPopulation = null;
			}
		}

        /// <summary>
        /// BioAPI_ModuleDetach
        /// </summary>
        unsafe public uint DNET_BioAPI_ModuleDetach(
			uint ModuleHandle
			)
		{
		    NativePopulation* pDel = null;

		    uint ret = 0;
			try
			{
		        // The finally block runs whether the detach returns or throws, so the callback
		        // handles stay allocated for the whole native call.
		        ret = NativeLib.Native_BioAPI_ModuleDetach(ModuleHandle);
			}
			catch (ArgumentException e)
			{
				// ArgumentException and OutOfMemoryException derive from SystemException, so they
				// must be caught before it. The codes are 200 for argument errors, 300 for memory,
				// 100 for other system exceptions and 400 for everything else.
				throw new PalmSecureException(200, e);
			}
			catch (OutOfMemoryException e)
			{
				throw new PalmSecureException(300, e);
			}
			catch (SystemException e)
			{
				throw new PalmSecureException(100, e);
			}
			catch (Exception e)
			{
				throw new PalmSecureException(400, e);
			}
			finally
			{
				// Release object of StreamingCallback delegate
                if (this.gchStreamingCBCheckFlg)
				{
                    gchDelegateStreamingCB.Free();
	                gchStreamingCBCheckFlg = false;
				}
				// Release object of StateCallback delegate
                if (this.gchStateCBCheckFlg)
				{
                    gchDelegateStateCB.Free();
	                gchStateCBCheckFlg = false;
				}
				// Release allocated memory.
                pDel = ntvPopulation;
                if (pDel != null)
                {
	                NativeLib.FreePopulation(pDel);
				}
			}
			return ret;
		}

        /// <summary>
        /// BioAPI_FreeBIRHandle
        /// </summary>
        unsafe public uint DNET_BioAPI_FreeBIRHandle(
			uint ModuleHandle,
			Int32 BIRHandle
			)
		{
			uint ret = 0;
			try
			{
		        ret = NativeLib.Native_BioAPI_FreeBIRHandle(ModuleHandle, BIRHandle);
			}
			catch (ArgumentException e)
			{
				throw new PalmSecureException(200, e);
			}
			catch (OutOfMemoryException e)
			{
				throw new PalmSecureException(300, e);
			}
			catch (SystemException e)
			{
				throw new PalmSecureException(100, e);
			}
			catch (Exception e)
			{
				throw new PalmSecureException(400, e);
			}
			return ret;
		}

        /// <summary>
        /// BioAPI_SetGUICallbacks
        /// </summary>
		unsafe public uint DNET_BioAPI_SetGUICallbacks(
			uint ModuleHandle,
			DNET_BioAPI_GUI_STREAMING_CALLBACK GuiStreamingCallback,
			object GuiStreamingCallbackCtx,
			DNET_BioAPI_GUI_STATE_CALLBACK GuiStateCallback,
			object GuiStateCallbackCtx
			)
		{
			uint ret = 0;

			void* ptrGuiStreamingCallback = null;
			void* ptrGuiStreamingCallbackCtx = null;
			void* ptrGuiStateCallback = null;
			void* ptrGuiStateCallbackCtx = null;

			try
			{
				// Generate delegate for Native
				if (GuiStreamingCallback != null)
				{
                    // The earlier handle is freed before a new one is allocated, so at most one
                    // handle per callback kind is held. A null callback leaves the previous handle
                    // untouched, and native code receives null for that callback and context.
                    if (this.gchStreamingCBCheckFlg)
                    {
                       	gchDelegateStreamingCB.Free();
        				gchStreamingCBCheckFlg = false;
        			}

                    // Delegate for managed type
                    Wrap_GUI_STREAMING_CALLBACK wrapDelegate =
				 		new Wrap_GUI_STREAMING_CALLBACK(Managed_GUI_STREAMING_CALLBACK);

                    // Prevent deletion of delegated instance of managed type
                    this.gchDelegateStreamingCB = GCHandle.Alloc(wrapDelegate);
					gchStreamingCBCheckFlg = true;

                    // Get Function pointer for Native function
                    IntPtr p = Marshal.GetFunctionPointerForDelegate(wrapDelegate);

                    // delegate Function pointer for Native function to structure that sent to Native type
                    *(void**)this.ntvGuiStreamingCB = p.ToPointer();

                    ptrGuiStreamingCallback = *(void**)this.ntvGuiStreamingCB;
                    ptrGuiStreamingCallbackCtx = this.ntvGuiStreamingCB;
				}

				if (GuiStateCallback != null)
				{
                    if (this.gchStateCBCheckFlg)
                    {
                       	gchDelegateStateCB.Free();
        				gchStateCBCheckFlg = false;
        			}

                    // Delegate for managed type
                    Wrap_GUI_STATE_CALLBACK wrapDelegate =
				 		new Wrap_GUI_STATE_CALLBACK(Managed_GUI_STATE_CALLBACK);

                    // Prevent deletion of delegated instance of managed type
                    this.gchDelegateStateCB = GCHandle.Alloc(wrapDelegate);
					gchStateCBCheckFlg = true;

                    // Get Function pointer for Native function
                    IntPtr p = Marshal.GetFunctionPointerForDelegate(wrapDelegate);

                    // delegate Function pointer for Native function to structure that sent to Native type
                    *(void**)this.ntvGuiStateCB = p.ToPointer();

                    ptrGuiStateCallback = *(void**)this.ntvGuiStateCB;
                    ptrGuiStateCallbackCtx = this.ntvGuiStateCB;
				}

                ret = NativeLib.Native_BioAPI_SetGUICallbacks(ModuleHandle,
				          										   ptrGuiStreamingCallback,
				          										   ptrGuiStreamingCallbackCtx,
				          										   ptrGuiStateCallback,
				          										   ptrGuiStateCallbackCtx
				          										   );

                if (ret == 0)
				{
					// The managed delegates and contexts are stored only when the native call
					// returns 0. On success a null argument also sets the stored value to null.
					this.delegateGuiStreamingCallback = GuiStreamingCallback;
					this.ctxGuiStreamingCallback = GuiStreamingCallbackCtx;
					this.delegateGuiStateCallback = GuiStateCallback;
					this.ctxGuiStateCallback = GuiStateCallbackCtx;
				}

			}
			catch (ArgumentException e)
			{
				throw new PalmSecureException(200, e);
			}
			catch (OutOfMemoryException e)
			{
				throw new PalmSecureException(300, e);
			}
			catch (SystemException e)
			{
				throw new PalmSecureException(100, e);
			}
			catch (Exception e)
			{
				throw new PalmSecureException(400, e);
			}

			return ret;
		}

        /// <summary>
        /// PvAPI_ApAuthenticate
        /// </summary>
		unsafe public uint DNET_PvAPI_ApAuthenticate(
			string Key
			)
		{
		    IntPtr IP_Key  = IntPtr.Zero;

			uint ret = 0;

			try
			{
		        // Converts to a null-terminated ANSI copy in unmanaged memory. A null Key yields
		        // IntPtr.Zero, so native code receives a null pointer.
		        IP_Key   = Marshal.StringToHGlobalAnsi( Key );

		        ret = NativeLib.Native_PvAPI_ApAuthenticate((sbyte*)IP_Key.ToPointer());
			}
			catch (ArgumentException e)
			{
				throw new PalmSecureException(200, e);
			}
			catch (OutOfMemoryException e)
			{
				throw new PalmSecureException(300, e);
			}
			catch (SystemException e)
			{
				throw new PalmSecureException(100, e);
			}
			catch (Exception e)
			{
				throw new PalmSecureException(400, e);
			}
			finally
			{
				// The finally block frees the copy even when the native call throws. The Zero
				// check covers a failure before allocation.
				if (IP_Key != IntPtr.Zero)
				{
    				Marshal.FreeHGlobal(IP_Key);
    				IP_Key = IntPtr.Zero;
    			}
			}
			return ret;
		}

        /// <summary>
        /// PvAPI_SetProfile
        /// </summary>
		unsafe public uint DNET_PvAPI_SetProfile(
			uint ModuleHandle,
			ulong dwFlag,
			string dwParam1,
			ulong dwParam2,
			ulong dwReserve
			)
		{
		    IntPtr IP_dwParam1 = IntPtr.Zero;
            sbyte* ptrDwParam1 = null;

		    uint ret = 0;

			try
			{
                // set String data for PvAPI_SetProfile
			    if (dwParam1 != null)
			    {
				    // When dwParam1 is null, native code receives a null pointer instead of a
				    // string.
				    IP_dwParam1  = Marshal.StringToHGlobalAnsi( dwParam1 );
				    ptrDwParam1 = (sbyte* )IP_dwParam1.ToPointer();
				}

				// Only the module handle, flag and string pointer reach native code.
				ret = NativeLib.Native_PvAPI_SetProfile64(ModuleHandle,
															dwFlag,
															ptrDwParam1
															);
			}
			catch (ArgumentException e)
			{
				throw new PalmSecureException(200, e);
			}
			catch (OutOfMemoryException e)
			{
				throw new PalmSecureException(300, e);
			}
			catch (SystemException e)
			{
				throw new PalmSecureException(100, e);
			}
			catch (Exception e)
			{
				throw new PalmSecureException(400, e);
			}
			finally
			{
				if (IP_dwParam1 != IntPtr.Zero)
				{
    				Marshal.FreeHGlobal(IP_dwParam1);
    				IP_dwParam1 = IntPtr.Zero;
    			}
			}
			return ret;
		}
        /// <summary>
        /// PvAPI_SetProfile
        /// </summary>
		public uint DNET_PvAPI_SetProfile(
			uint ModuleHandle,
			ulong dwFlag,
			ulong dwParam1,
			ulong dwParam2,
			ulong dwReserve
			)
		{
			uint ret = 0;

			try
			{
			    // set Numeric data to PvAPI_SetProfile
				ret = NativeLib.Native_PvAPI_SetProfile64(ModuleHandle,
															dwFlag,
															dwParam1
															);
			}
			catch (ArgumentException e)
			{
				throw new PalmSecureException(200, e);
			}
			catch (OutOfMemoryException e)
			{
				throw new PalmSecureException(300, e);
			}
			catch (SystemException e)
			{
				throw new PalmSecureException(100, e);
			}
			catch (Exception e)
			{
				throw new PalmSecureException(400, e);
			}

			return ret;
		}
        /// <summary>
        /// PvAPI_Sense
        /// </summary>
		public uint DNET_PvAPI_Sense(
			uint ModuleHandle,
			uint Timeout,
			uint Interval,
			uint CheckRetryInterval,
			uint CheckRetryCount
			)
		{
			uint ret = 0;

			try
			{
				ret = NativeLib.Native_PvAPI_Sense(ModuleHandle,
															Timeout,
															Interval,
															CheckRetryInterval,
															CheckRetryCount
															);
			}
			catch (ArgumentException e)
			{
				throw new PalmSecureException(200, e);
			}
			catch (OutOfMemoryException e)
			{
				throw new PalmSecureException(300, e);
			}
			catch (SystemException e)
			{
				throw new PalmSecureException(100, e);
			}
			catch (Exception e)
			{
				throw new PalmSecureException(400, e);
			}

			return ret;
		}

		/// <summary>
		/// Check BIR and get BIR size.
		/// </summary>
		/// <param name="cliBir"> BIR</param>
		/// <returns>BIR size</returns>
		private uint CheckAndGetBirSize(
			DNET_BioAPI_BIR cliBir
			)
		{
			uint birSize;
			// The length prefix and the signature term each add 4 bytes.
			const uint BIR_BIOMETRIC_DATA_LENGTH_SIZE	= sizeof(uint);
			const uint BIR_HEADER_SIZE					= 16;
			const uint BIR_SIGNATURE_LENGTH_SIZE		= sizeof(uint);

			if (cliBir == null)
			{
				throw new ArgumentException();
			}

			DNET_BioAPI_BIR_HEADER Header = cliBir.Header;

			if (Header == null)
			{
				throw new ArgumentException();
			}
			if (cliBir.BiometricData == null)
			{
				throw new ArgumentException();
			}
			birSize =  Header.Length;
			// A header length under 16 is rejected. For Length 16 the result is 16 + 4 + 4 = 24.
			if(birSize < BIR_HEADER_SIZE)
			{
				throw new ArgumentException();
			}

			// In an unchecked context the uint sum wraps. A Length of uint.MaxValue gives 7.
			return (birSize + BIR_BIOMETRIC_DATA_LENGTH_SIZE + BIR_SIGNATURE_LENGTH_SIZE);
		}

        /// <summary>
        /// Protected destructor
        /// </summary>
        protected virtual void Dispose(
            [MarshalAs(UnmanagedType.U1)] bool disposing
            )
        {
            // Release of deta it Step occurrence only when calling by Dispose . 
            // The method Close not by each ByRef sub ReleaseResources to be called in here herein processing is described.
            if (disposing)
            {
    	        // Managed handles and native memory are released only when disposing is true. A
    	        // call with false releases nothing.
    	        ReleaseResources();
            }
        }

        /// <summary>
        /// Release of instance Dispose implementation method.
        /// </summary>
        public void Dispose()
        {
            // Release of recourse where the class is containing Don't finalize. 
            // It is improved in performance when the destructor is newly defined.
            Dispose(true);
            // Tells the runtime not to run a finalizer for this instance, since Dispose has
            // already released the resources.
            System.GC.SuppressFinalize(this);
        }
	}
}

namespace PalmSecure.util
{
	/// <summary>
	/// </summary>
	public class PalmSecureHelper:
				IDisposable
	{

		/// <summary>
		/// Private so the class cannot be constructed from outside.
		/// </summary>
		private PalmSecureHelper()
		{
		}
        /// <summary>
        /// Dispose method releasing instance
        /// </summary>
        private void ReleaseResources()
        {
        }

		/// <summary>
		/// Check BIR and get BIR size.
		/// </summary>
		/// <param name="cliBir"> BIR</param>
		/// <returns>BIR size</returns>
		private static uint CheckAndGetBirSize(
			DNET_BioAPI_BIR cliBir
			)
		{
			uint birSize;
			const uint BIR_BIOMETRIC_DATA_LENGTH_SIZE	= sizeof(uint);
			const uint BIR_HEADER_SIZE					= 16;
			const uint BIR_SIGNATURE_LENGTH_SIZE		= sizeof(uint);

			if (cliBir == null)
			{
				throw new ArgumentException();
			}

			DNET_BioAPI_BIR_HEADER Header = cliBir.Header;

			if (Header == null)
			{
				throw new ArgumentException();
			}
			if (cliBir.BiometricData == null)
			{
				throw new ArgumentException();
			}
			birSize =  Header.Length;
			// Same rule as the instance version: lengths under 16 throw, and the result adds 8 to
			// Length.
			if(birSize < BIR_HEADER_SIZE)
			{
				throw new ArgumentException();
			}

			return (birSize + BIR_BIOMETRIC_DATA_LENGTH_SIZE + BIR_SIGNATURE_LENGTH_SIZE);
		}

        /// <summary>
        /// Protected destructor
        /// </summary>
        protected virtual void Dispose(
            [MarshalAs(UnmanagedType.U1)] bool disposing
            )
        {
            // Release of deta it Step occurrence only when calling by Dispose . 
            // The method Close not by each ByRef sub ReleaseResources to be called in here herein processing is described.
            if (disposing)
            {
    	        ReleaseResources();
            }
        }

        /// <summary>
        /// Release of instance Dispose implementation method.
        /// </summary>
        public void Dispose()
        {
            // Release of recourse where the class is containing Don't finalize. 
            // It is improved in performance when the destructor is newly defined.
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
	}
}
