/*
 * Checks FMAPOControl when its native library cannot be loaded: resource-backed labels and version
 * strings still work, and members that reach native code throw DllNotFoundException. The
 * effect-change callback, raised through the Control subclass, forwards to EventFunc with the
 * control's current endpoint until it is switched off.
 */
using System;
using System.Text;
using ForteMicClient.FMAPOCTL;
using Xunit;

namespace Tests
{
    public class ForteMicClientTests
    {
        /// <summary>
        /// Sets the current endpoint field directly and invokes the callback the native side would
        /// call, passing the endpoint in a StringBuilder.
        /// </summary>
        private sealed class Control : FMAPOControl
        {
            public Control(string endpoint) { m_sz_cur_ep = endpoint; }
            public void RaiseFromNative(string endpoint, int type) =>
                RenleliaEffectChangeEventHandler_internal_callback(new StringBuilder(endpoint), type);
        }

        [Fact]
        public void TheEffectLabelsComeFromTheStringResources()
        {
            var control = new FMAPOControl();
            Assert.Equal("Beam Forming", control.BFFunctionString);
            Assert.Equal("Acoustic Echo Cancellation", control.AECFunctionString);
            Assert.Equal("Far Field Pickup", control.FFPFunctionString);
            Assert.Equal("Keystroke Suppression", control.KSFunctionString);
            Assert.Equal("Voice Recognition", control.VRFunctionString);
            Assert.Equal("Bypass", control.BYPASSFunctionString);
            Assert.Equal("Howling Detection", control.HowlingDetectionFunctionString);
        }

        [Fact]
        public void WithoutTheNativeLibraryInitAndTheEffectsFail()
        {
            var control = new FMAPOControl();
            // Unlike the labels, init, the enable property and GetCurrentMode all call into the
            // native library, so each throws when it is absent.
            Assert.Throws<DllNotFoundException>(() => control.init());
            Assert.Throws<DllNotFoundException>(() => control.ForteMicBFEnable);
            Assert.Throws<DllNotFoundException>(() => control.GetCurrentMode(out char[] mode, 32));
        }

        [Fact]
        public void TheVersionIsCutToTheBufferWithASixteenCharFloor()
        {
            var control = new FMAPOControl();
            // A size of 4 still yields 16 characters, the floor; 24 yields the whole 23-character
            // version plus a NUL; 0 is raised to the floor, so trailing NULs are trimmed before
            // comparing.
            control.GetUIVersionNumber(out char[] cut, 4);
            Assert.Equal("1.0.0.35-Rev01-2", new string(cut));
            control.GetVersionNumber(out char[] whole, 24);
            Assert.Equal("1.0.0.35-Rev01-22July06\0", new string(whole));
            control.GetVendorName(out char[] vendor, 0);
            Assert.Equal("Renlelia", new string(vendor).TrimEnd('\0'));
        }

        [Fact]
        public void EffectChangesReachTheHandlerWithTheCurrentEndpointUntilSwitchedOff()
        {
            var control = new Control("ep-current");
            string seen = null;
            int seenType = -1;
            control.EventFunc = (ep, type) => { seen = ep; seenType = type; };

            control.RaiseFromNative("ep-native", 3);
            // The handler gets the control's own endpoint, not the one the callback was given.
            Assert.Equal("ep-current", seen);
            Assert.Equal(3, seenType);

            // After switching off, the next callback leaves seenType at 3, so the handler was not
            // called.
            control.SetRecivedEffectChangeEvent(false);
            control.RaiseFromNative("ep-native", 5);
            Assert.Equal(3, seenType);
        }
    }
}
