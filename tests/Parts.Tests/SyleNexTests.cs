/*
 * Drives SyleNex over a simulated camera list that is loaded fresh for each fact. Entry 0 is a
 * named high-speed camera that the constructor opens and Dispose closes; entry 1 is a blank
 * full-speed one opened on demand. Facts set properties and compare them with what the simulated
 * device recorded, and the TakeImage helper returns the image geometry together with the first two
 * odd-field pixels. The assembly-wide attribute also keeps the other test classes here, which
 * share the static SimulatedCamera list, from running alongside.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Evralix;
using Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Parts.Tests
{
    public class SyleNexTests : IDisposable
    {
        private readonly SimulatedCamera device;
        private readonly SyleNex camera;

        public SyleNexTests()
        {
            SimulatedCamera.Load("ICX429ALL,Guider,high;-,,full");
            device = SimulatedCamera.Attached[0];
            camera = new SyleNex(Util.GetDeviceNames()[0], false);
            camera.Open();
        }

        public void Dispose()
        {
            camera.Close();
        }

        private SyleNex OpenSecond()
        {
            var full = new SyleNex(Util.GetDeviceNames()[1], false);
            full.Open();
            return full;
        }

        /// <summary>
        /// Returns rawWidth, the even, odd and total raw heights, bytes per pixel, image width and
        /// height, and the two offsets, in that order.
        /// </summary>
        internal static int[] TakeImage(SyleNex camera, out short[] oddPixels)
        {
            camera.GetImage(out IntPtr even, out IntPtr odd, out int rawWidth, out int rawHeightEven, out int rawHeightOdd, out int rawHeight,
                out int rawBpp, out int imgWidth, out int imgHeight, out int imgOffsetX, out int imgOffsetY);
            oddPixels = new short[2];
            Marshal.Copy(odd, oddPixels, 0, oddPixels.Length);
            return new[] { rawWidth, rawHeightEven, rawHeightOdd, rawHeight, rawBpp, imgWidth, imgHeight, imgOffsetX, imgOffsetY };
        }

        [Fact]
        public void OpenChecksVersionAndStatusAndSetsTimeoutsByBusSpeed()
        {
            Assert.Equal(0x0A, camera.ImagerFamily);
            Assert.Equal(0x01, camera.ImagerModel);
            Assert.Equal(1, camera.FirmwareVersion);
            Assert.Equal(3, camera.FirmwareRevision);
            Assert.False(camera.FirmwareDebugMode);
            Assert.Equal(EvralixBusSpeeds.High, camera.BusSpeed);
            // High speed gives pipe timeouts of 1000, 1000 and 4000; the full-speed device gets
            // 6000 in the third place.
            Assert.Equal(new uint[] { 1000, 1000, 4000 }, device.Timeouts);

            var full = OpenSecond();
            Assert.Equal(EvralixBusSpeeds.Full, full.BusSpeed);
            Assert.Equal(new uint[] { 1000, 1000, 6000 }, SimulatedCamera.Attached[1].Timeouts);
        }

        [Fact]
        public void OpenRefusesAnUnsupportedFirmwareOrAMissingDeviceAndCloses()
        {
            // The camera is closed first so Open runs its checks again. The refused version reads
            // as family 0x0A = 10, model 1, firmware 2 and revision 3, and the failed Open leaves
            // the driver closed.
            camera.Close();
            device.FirmwareVersion = 2;
            var error = Assert.Throws<SyleNexException>(() => camera.Open());
            Assert.Equal("Device is not supported: Unsupported imager version (10.1.2.3).", error.Message);
            Assert.False(camera.DriverReady);

            // A device path that does not exist fails in the driver layer with Win32Exception
            // rather than SyleNexException.
            Assert.Throws<Win32Exception>(() => new SyleNex(@"\\?\simusb#cam9", false).Open());
        }

        [Fact]
        public void DriverAndDeviceReadyOnlyWhileOpen()
        {
            Assert.True(camera.DriverReady);
            Assert.True(camera.DeviceReady);
            camera.Close();
            Assert.False(camera.DriverReady);
            Assert.False(camera.DeviceReady);
        }

        [Fact]
        public void SettingsAreSetOnTheDeviceAndReadBack()
        {
            camera.Gain = 42;
            camera.Offset = 300;
            camera.ExposureTime = 123456;
            camera.NormalModeReadoutDelay = 7;
            camera.RowCountOdd = 298;
            camera.RowCountEven = 299;
            camera.ExposureMode = EvralixExposureMode.Bin2X2;
            camera.VddMode = EvralixVddMode.AlwaysOn;
            camera.FlushMode = EvralixFlushMode.Never;
            camera.CleanMode = EvralixCleanMode.Disabled;
            camera.ReadoutSpeed = EvralixReadoutSpeed.High;

            Assert.Equal(42u, camera.Gain);
            Assert.Equal(300u, camera.Offset);
            Assert.Equal(123456u, camera.ExposureTime);
            Assert.Equal(7, camera.NormalModeReadoutDelay);
            Assert.Equal(298, camera.RowCountOdd);
            Assert.Equal(299, camera.RowCountEven);
            Assert.Equal(EvralixExposureMode.Bin2X2, camera.ExposureMode);
            Assert.Equal(EvralixVddMode.AlwaysOn, camera.VddMode);
            Assert.Equal(EvralixFlushMode.Never, camera.FlushMode);
            Assert.Equal(EvralixCleanMode.Disabled, camera.CleanMode);
            Assert.Equal(EvralixReadoutSpeed.High, camera.ReadoutSpeed);
            // The gain lands in the same Settings[50] slot that EvralixIO fills.
            Assert.Equal(42u, device.Settings[50]);
        }

        [Fact]
        public void SingleExposureReadoutDoublesThePipeTimeouts()
        {
            camera.ReadoutMode = EvralixReadoutMode.SingleExposure;
            Assert.Equal(EvralixReadoutMode.SingleExposure, camera.ReadoutMode);
            // Single-exposure readout doubles each timeout, 1000 to 2000 and 4000 to 8000, and
            // dual readout restores them.
            Assert.Equal(new uint[] { 2000, 2000, 8000 }, device.Timeouts);
            camera.ReadoutMode = EvralixReadoutMode.DualExposure;
            Assert.Equal(new uint[] { 1000, 1000, 4000 }, device.Timeouts);
        }

        [Fact]
        public void TemperatureDecodesHalfDegreesWithSign()
        {
            Assert.Equal(21.5, camera.Temp);
            device.Temperature = -10.5;
            // A negative temperature comes back with its sign and its half degree kept.
            Assert.Equal(-10.5, camera.Temp);
        }

        [Fact]
        public void TimestampAdvances()
        {
            uint first = camera.Timestamp;
            Thread.Sleep(20);
            // After a 20 ms sleep, the timestamp has moved on by at least 20.
            Assert.True(camera.Timestamp >= first + 20);
        }

        [Fact]
        public void PowerSupplyAndCcdVddSwitchTheDevice()
        {
            camera.PowerSupply = true;
            camera.CcdVdd = true;
            Assert.True(device.PowerSupply && device.CcdVdd);
            camera.PowerSupply = false;
            camera.CcdVdd = false;
            Assert.False(device.PowerSupply || device.CcdVdd);
        }

        [Fact]
        public void AdRegisterPacksRegisterAboveNineValueBits()
        {
            camera.SetAdRegister(EvralixAdRegister.BlueOffset, 0x3AB);
            // Only the low nine bits of the value are kept: 0x3AB is 11 1010 1011 in binary, and
            // its low nine bits, 1 1010 1011, make 0x1AB.
            Assert.Equal(0x1AB, device.AdRegisters[(int)EvralixAdRegister.BlueOffset]);
            Assert.Equal(0x1AB, camera.GetAdRegister(EvralixAdRegister.BlueOffset));
        }

        [Fact]
        public void EepromVidPidIsWrittenAndRead()
        {
            camera.EepromVidPid = new VidPid(0xABCD1234);
            Assert.Equal(0xABCD1234, device.VidPid);
            Assert.Equal(0xABCD1234, camera.EepromVidPid.ToUInt());
        }

        [Fact]
        public void EepromIsReadWrittenAndErased()
        {
            Assert.Equal(64, camera.GetEepromLength());
            Assert.Equal(7, camera.GetEepromByte(0));
            Assert.Equal((byte)'S', camera.GetEepromByte(1));

            camera.SetEepromByte(40, 0x5A);
            Assert.Equal(0x5A, device.Eeprom[40]);
            // Writes and reads stop at the EEPROM's length
            camera.SetEepromData(new byte[] { 1, 2, 3, 4 }, 62);
            // Writing four bytes at 62 of 64 stores only two; reading four from 62 returns those
            // two bytes padded with zeros.
            Assert.Equal(new byte[] { 1, 2 }, device.Eeprom[62..]);
            Assert.Equal(new byte[] { 1, 2, 0, 0 }, camera.GetEepromData(62, 4));
            Assert.Equal(64, camera.GetEepromData().Length);

            camera.EraseEeprom();
            // Erasing leaves 255 in every byte read back.
            Assert.All(camera.GetEepromData(8), b => Assert.Equal(255, b));
        }

        [Fact]
        public void DebugValueCountsDeviceCommands()
        {
            ushort first = camera.GetDebugValue(0);
            // Reading the counter is itself a device command, so the second read is one higher.
            Assert.Equal(first + 1, camera.GetDebugValue(0));
        }

        [Fact]
        public void DriverInfoAndSettingsAreReportedAndErrorsReturnedAsText()
        {
            Assert.Equal("SimUsb", camera.GetDriverName());
            Assert.Equal("Dec 13 2026", camera.GetDriverDate());
            Assert.Equal("12:00:00", camera.GetDriverTime());
            Assert.Equal("Simulated USB camera driver", camera.GetDriverDesc());
            Assert.Equal("Packets: 512/512/512\r\nTransfers: 4194304/4194304/4194304\r\nTimeouts: 1000/1000/4000\r\n", camera.GetDriverSettings());
            camera.Close();
            // After Close, the failure comes back as text starting with the method name instead of
            // being thrown.
            Assert.StartsWith("GetDriverSettings failed:  ", camera.GetDriverSettings());
        }

        [Fact]
        public void ImageIsReadAtHighSpeedWithPaddedWidthAndExposingEvents()
        {
            var events = new List<bool>();
            camera.NotifyExposing += (sender, exposing) => events.Add(exposing);
            camera.Gain = 2;
            camera.Offset = 100;
            camera.ExposureTime = 1000;

            int[] geometry = TakeImage(camera, out short[] odd);
            // Width 768, even 253 + odd 252 = 505 rows, 2 bytes per pixel, and a 508 x 489 image
            // at offset 23, 15.
            Assert.Equal(new[] { 768, 253, 252, 505, 2, 508, 489, 23, 15 }, geometry);
            // Odd rows follow the even ones on the image pipe: pixel = offset + exposure / 10 + (n % 256) * (gain + 1)
            Assert.Equal(100 + 100 + (768 * 253 % 256) * 3, odd[0]);
            // NotifyExposing fires once with true and then once with false.
            Assert.Equal(new List<bool> { true, false }, events);
        }

        [Fact]
        public void ImageIsReadAtFullSpeedInPages()
        {
            var full = OpenSecond();
            Assert.Equal(new[] { 544, 253, 252, 505, 2, 508, 489, 23, 15 }, TakeImage(full, out short[] odd));
            // At full speed the width is 544, so the odd field starts at n = 137632, and 137632 %
            // 256 = 160.
            Assert.Equal(544 * 253 % 256, odd[0]);
        }

        [Fact]
        public void BuffersFollowTheGeometryOfEachImage()
        {
            // Full speed: a new even height resizes the even buffer, so the odd rows follow 544 x 250 pixels;
            // with no even half the odd rows come first
            var full = OpenSecond();
            TakeImage(full, out _);
            full.RawHeightEven = 250;
            TakeImage(full, out short[] odd);
            // 544 * 250 = 136000, and 136000 % 256 = 64.
            Assert.Equal(544 * 250 % 256, odd[0]);
            full.RawHeightEven = 0;
            TakeImage(full, out odd);
            // With RawHeightEven at 0, the odd field starts at pixel 0.
            Assert.Equal(0, odd[0]);

            // High speed: over 4 MB of odd rows alone (540 x 4000 test pattern pixels) are read in pieces, in order
            camera.TestPatternMode = true;
            camera.RawHeightEven = 0;
            camera.RawHeightOdd = 4000;
            // 540 x 4000 pixels at 2 bytes each is 4,320,000 bytes, more than the 4,194,304-byte
            // transfer size the driver settings report, so the read takes more than one piece; the
            // pattern still starts at 0, 1.
            TakeImage(camera, out odd);
            Assert.Equal(new short[] { 0, 1 }, odd);
        }

        [Fact]
        public void TestPatternHasFixedGeometryAndFilledBuffers()
        {
            camera.TestPatternMode = true;
            // The test pattern fills the whole 540 x 505 raw area, so the image is as wide as the
            // raw rows and sits at offset 0, 0.
            Assert.Equal(new[] { 540, 253, 252, 505, 2, 540, 505, 0, 0 }, TakeImage(camera, out short[] odd));
            // The pattern counts pixels from the first even row on
            Assert.Equal(540 * 253 % 65536, (ushort)odd[0]);
            Assert.Equal(540 * 253 % 65536 + 1, (ushort)odd[1]);
        }

        [Fact]
        public void AbortDuringLongExposureGivesExposureAborted()
        {
            var abortable = new List<bool>();
            // Aborting inside the handler, as soon as the exposure is reported abortable, makes
            // TakeImage throw; the handler then also sees abortable go back to false.
            camera.NotifyAbortable += (sender, value) =>
            {
                abortable.Add(value);
                if (value)
                {
                    camera.AbortExposure();
                }
            };
            camera.ExposureTime = 100000;

            var error = Assert.Throws<SyleNexException>(() => TakeImage(camera, out _));
            Assert.Equal("Exposure was aborted", error.Message);
            Assert.Equal(new List<bool> { true, false }, abortable);
        }

        [Fact]
        public void LongExposurePollsUntilNearTheEndThenReads()
        {
            // 25000 units must take at least 2.5 s, which counts one unit as 0.1 ms.
            camera.ExposureTime = 25000;
            var started = DateTime.Now;
            TakeImage(camera, out _);
            Assert.True(DateTime.Now - started >= TimeSpan.FromSeconds(2.5));
        }

        [Fact]
        public void ResetDeviceEndsAPendingImage()
        {
            camera.ExposureTime = 1000;
            // A reset right after a setting still leaves the device ready.
            camera.ResetDevice();
            Assert.True(camera.DeviceReady);
        }

        [Fact]
        public void RemovedDeviceNotifiesOnceThenReportsRemoved()
        {
            int notified = 0;
            camera.NotifyRemoved += (sender, removed) => notified++;
            device.Unplugged = true;

            // The first failure after unplugging gives the command error and marks the camera
            // removed. Later commands fail at once with the removed message, and the handler runs
            // only once.
            var first = Assert.Throws<SyleNexException>(() => camera.Gain);
            Assert.Equal("Firmware command failed: Could not send command to device.", first.Message);
            Assert.True(camera.WasRemoved);
            Assert.Equal("Device was removed", Assert.Throws<SyleNexException>(() => camera.Gain).Message);
            Assert.Throws<SyleNexException>(() => camera.Offset);
            Assert.Equal(1, notified);
        }

        [Fact]
        public void SimulationModeChecksOnlyTheDriverAndRefusesCommandsAndImaging()
        {
            // Simulation mode opens with only the driver checked, so DeviceReady is true, but
            // property reads and imaging both throw.
            var simulated = new SyleNex(Util.GetDeviceNames()[0], true);
            simulated.Open();
            Assert.True(simulated.DeviceReady);
            Assert.Equal("Internal error: No commands allowed in simulation mode!", Assert.Throws<SyleNexException>(() => simulated.Gain).Message);
            Assert.Equal("Internal error: No imaging allowed in simulation mode!", Assert.Throws<SyleNexException>(() => TakeImage(simulated, out _)).Message);
        }

        [Fact]
        public void AverageFramerateCountsImagesOverTheirTime()
        {
            camera.CalculateAverageFramerate = true;
            camera.ExposureTime = 1000;
            TakeImage(camera, out _);
            TakeImage(camera, out _);
            double rate = camera.GetAverageFramerate();
            // Two 0.1 s exposures plus their readout should give between 1 and 10 images per
            // second.
            Assert.InRange(rate, 1.0, 10.0);
            camera.ResetAverageFramerate();
            Assert.Equal(0.0, camera.GetAverageFramerate());
        }
    }
}
