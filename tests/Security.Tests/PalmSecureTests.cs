/*
 * Drives PalmSecureIf's BioAPI and PvAPI calls and records the order in which its callbacks fire.
 * The two callbacks append to the calls list and check that the context object they registered
 * comes back to them. xUnit builds a new instance for each test, so every test starts with its own
 * palm object and an empty list, and Dispose releases the palm object.
 */
using System;
using System.Collections.Generic;
using PalmSecure;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// PalmSecureIf's calls on the sensor's stand-in.
    /// </summary>
    public class PalmSecureTests : IDisposable
    {
        private const uint Module = 1;

        private readonly PalmSecureIf palm = new PalmSecureIf();
        private readonly object streamingContext = new object();
        private readonly object stateContext = new object();
        private readonly List<string> calls = new List<string>();

        /// <summary>
        /// Records each frame as its width, height and bitmap length, then returns 0.
        /// </summary>
        private uint Streaming(object context, uint width, uint height, byte[] bitmap)
        {
            Assert.Same(streamingContext, context);
            calls.Add($"frame {width}x{height} {bitmap.Length}");
            return 0;
        }

        /// <summary>
        /// Records each progress value and answers with a zero response.
        /// </summary>
        private uint State(object context, uint guiState, out byte response, uint message, byte progress)
        {
            Assert.Same(stateContext, context);
            calls.Add($"progress {progress}");
            response = 0;
            return 0;
        }

        public void Dispose()
        {
            palm.Dispose();
        }

        [Fact]
        public void ApAuthenticateAcceptsAKeyAndRefusesAMissingOrEmptyOne()
        {
            Assert.Equal(0u, palm.DNET_PvAPI_ApAuthenticate("key"));
            Assert.NotEqual(0u, palm.DNET_PvAPI_ApAuthenticate(""));
            Assert.NotEqual(0u, palm.DNET_PvAPI_ApAuthenticate(null));
        }

        [Fact]
        public void SenseReachesTheCallbacksWithTheirContexts()
        {
            // The expected sequence is two progress steps, one 4x3 frame of 12 bytes (one byte per
            // pixel), then progress 100.
            Assert.Equal(0u, palm.DNET_BioAPI_SetGUICallbacks(Module, Streaming, streamingContext, State, stateContext));

            Assert.Equal(0u, palm.DNET_PvAPI_Sense(Module, 10000, 100, 100, 3));

            Assert.Equal(new[] { "progress 0", "progress 50", "frame 4x3 12", "progress 100" }, calls);
        }

        [Fact]
        public void CallbackSetAsNullIsNotCalled()
        {
            palm.DNET_BioAPI_SetGUICallbacks(Module, Streaming, streamingContext, State, stateContext);
            // Passing null for the streaming callback clears only that callback, so the progress
            // calls still arrive.
            Assert.Equal(0u, palm.DNET_BioAPI_SetGUICallbacks(Module, null, null, State, stateContext));

            palm.DNET_PvAPI_Sense(Module, 10000, 100, 100, 3);

            Assert.Equal(new[] { "progress 0", "progress 50", "progress 100" }, calls);
        }

        [Fact]
        public void SetProfileTakesTextAndNumbers()
        {
            Assert.Equal(0u, palm.DNET_PvAPI_SetProfile(Module, 1, "profile", 0, 0));
            Assert.Equal(0u, palm.DNET_PvAPI_SetProfile(Module, 1, 1UL, 0, 0));
        }

        [Fact]
        public void FreeBIRHandleAndModuleDetachSucceedAndDetachDropsTheCallbacks()
        {
            palm.DNET_BioAPI_SetGUICallbacks(Module, Streaming, streamingContext, State, stateContext);

            Assert.Equal(0u, palm.DNET_BioAPI_FreeBIRHandle(Module, 1));
            // After detaching, Sense still runs but reaches no callback, so the list stays empty.
            Assert.Equal(0u, palm.DNET_BioAPI_ModuleDetach(Module));
            palm.DNET_PvAPI_Sense(Module, 10000, 100, 100, 3);

            Assert.Empty(calls);
        }

        [Fact]
        public void SetGUICallbacksAfterDisposeFailsWithTheSystemExceptionCode()
        {
            // Disposing the object here makes the next call throw PalmSecureException with code
            // 100.
            palm.Dispose();

            PalmSecureException e = Assert.Throws<PalmSecureException>(
                () => palm.DNET_BioAPI_SetGUICallbacks(Module, Streaming, streamingContext, State, stateContext));
            Assert.Equal(100, e.Code);
        }
    }
}
