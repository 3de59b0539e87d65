/*
 * Checks the native-backed smart-sense clients on a machine without their driver library.
 * Constructors throw DllNotFoundException, and the half-built objects must then finalize without
 * fault. Objects made with GetUninitializedObject skip the constructor, so every field holds its
 * default. Such a closed client throws Win32Exception from each call, reports error 19 from
 * GetAllSetting and can still be disposed.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using SmartSenseHsaRpcClient;
using Xunit;

namespace Tests
{
    public class SmartSenseHsaRpcClientTests
    {
        [Fact]
        public void WithoutTheSmartSenseDriverTheClientsCannotBeCreatedAndFinalizeCleanly()
        {
            Assert.Throws<DllNotFoundException>(() => new SmartMotionAlert());
            Assert.Throws<DllNotFoundException>(() => new GPUOC());
            // the half-made clients are finalized without reaching the native library
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        [Fact]
        public void AClosedMotionAlertClientRefusesEveryCall()
        {
            var alert = (SmartMotionAlert)FormatterServices.GetUninitializedObject(typeof(SmartMotionAlert));
            Assert.Equal(19, Assert.Throws<Win32Exception>(() => alert.GetAllSetting()).NativeErrorCode);
            Assert.Throws<Win32Exception>(() => alert.SetEnabled(true));
            Assert.Throws<Win32Exception>(() => alert.SetCameraAllowed(true));
            Assert.Throws<Win32Exception>(() => alert.SetAlarmDuration(TimeSpan.FromSeconds(30)));
            Assert.Throws<Win32Exception>(() => alert.SetPhotoNumber(3));
            Assert.Throws<Win32Exception>(() => alert.SetPhotoAddress("C:\\photos"));
            alert.Dispose();
        }

        [Fact]
        public void AClosedGpuOverclockClientRefusesEveryCall()
        {
            var gpu = (GPUOC)FormatterServices.GetUninitializedObject(typeof(GPUOC));
            Assert.Equal(19, Assert.Throws<Win32Exception>(() => gpu.GetAllSetting()).NativeErrorCode);
            Assert.Throws<Win32Exception>(() => gpu.SetEnabled(true));
            gpu.Dispose();
        }
    }
}
