/*
 * Calls each public method of PalmSecureIf once, in a fixed order. It authenticates with the key
 * from the first argument, or null when there is none. It then registers the two GUI callbacks
 * with string contexts, sets a profile first by text and then by number, senses, frees a BIR
 * handle, detaches and disposes. Each call's return value is printed.
 */
using System;
using PalmSecure;

namespace PalmSense
{
    /// <summary>
    /// Does the host program's part: each public call of PalmSecureIf once, with the key given on
    /// the command line, printing what each returns and what the callbacks receive.
    /// </summary>
    internal class Program
    {
        private const uint ModuleHandle = 1;
        private const int BirHandle = 1;
        private const ulong ProfileFlag = 1;

        /// <summary>
        /// The context printed here is the object given to SetGUICallbacks, so each frame line
        /// shows "streaming context".
        /// </summary>
        private static uint Streaming(object context, uint width, uint height, byte[] bitmap)
        {
            Console.Out.WriteLine($"streaming callback ({context}): frame {width}x{height}, {bitmap.Length} bytes");
            return 0;
        }

        private static uint State(object context, uint guiState, out byte response, uint message, byte progress)
        {
            Console.Out.WriteLine($"state callback ({context}): state {guiState}, message {message}, progress {progress}");
            // Response is an out parameter and must be assigned; the wrapper copies this 0 into
            // the sensor's response byte when that pointer is not null.
            response = 0;
            return 0;
        }

        private static void Main(string[] args)
        {
            string key = args.Length > 0 ? args[0] : null;
            PalmSecureIf palm = new PalmSecureIf();
            Console.Out.WriteLine("ApAuthenticate: " + palm.DNET_PvAPI_ApAuthenticate(key));
            Console.Out.WriteLine("SetGUICallbacks: " + palm.DNET_BioAPI_SetGUICallbacks(ModuleHandle, Streaming, "streaming context", State, "state context"));
            Console.Out.WriteLine("SetProfile (text): " + palm.DNET_PvAPI_SetProfile(ModuleHandle, ProfileFlag, "profile", 0, 0));
            Console.Out.WriteLine("SetProfile (number): " + palm.DNET_PvAPI_SetProfile(ModuleHandle, ProfileFlag, 1UL, 0, 0));
            // The arguments follow the native parameter order: timeout 10000, interval 100, retry
            // interval 100 and retry count 3.
            Console.Out.WriteLine("Sense: " + palm.DNET_PvAPI_Sense(ModuleHandle, 10000, 100, 100, 3));
            Console.Out.WriteLine("FreeBIRHandle: " + palm.DNET_BioAPI_FreeBIRHandle(ModuleHandle, BirHandle));
            Console.Out.WriteLine("ModuleDetach: " + palm.DNET_BioAPI_ModuleDetach(ModuleHandle));
            palm.Dispose();
            Console.Out.WriteLine("Dispose: done");
        }
    }
}
