/*
 * Checks EvralixIO against a list of simulated cameras that the constructor reloads, so every fact
 * starts from the same six devices. The Open helper checks the generation reported for a camera
 * and returns the simulated device, so a fact can read the Settings the library wrote to it.
 * TakeImage hands back buffer addresses as ints, and the helper reads the first pixel of each from
 * memory. The worked pixel values follow the pattern noted on that helper.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DSIIO;
using Win32;
using Xunit;

namespace Parts.Tests
{
    public class EvralixIOTests
    {
        /// <summary>
        /// Semicolons separate the entries, and an entry's id is its position: id 3 is the blank
        /// one, id 4 has the short sensor name, and no entry has id 6.
        /// </summary>
        private const string Cameras = "ICX429ALL,Guider,high;ICX285AL,Imager,high;ICX254AL,Planet,high;-;ICX42,Short;ICX404AK,Old,full";

        private readonly EvralixIO camera = new EvralixIO();

        public EvralixIOTests()
        {
            SimulatedCamera.Load(Cameras);
        }

        private SimulatedCamera Open(int id, int expectedGeneration)
        {
            Assert.True(camera.Open(id, false, out int generation));
            Assert.Equal(expectedGeneration, generation);
            return SimulatedCamera.Attached[id];
        }

        // The first pixel read through each handed-back address (0 for none), then the geometry.
        // The simulated camera makes pixel n = offset + exposure / 10 + (n % 256) * (gain + 1).
        private int[] TakeImage(int exposure, int gain, int offset, bool deinterlace = false)
        {
            Assert.True(camera.TakeImage(exposure, out int buf1, out int buf2, out int rawWidth, out int imgOffsetX, out int imgOffsetY, false, gain, offset, deinterlace));
            return new[] { FirstPixel(buf1), FirstPixel(buf2), rawWidth, imgOffsetX, imgOffsetY };
        }

        private static int FirstPixel(int address)
        {
            // Zero means no buffer. The pixel is read as 16 bits and widened without sign, so
            // values above 32767 stay positive.
            return address == 0 ? 0 : (ushort)Marshal.ReadInt16((IntPtr)address);
        }

        [Fact]
        public void GetCountCountsTheAttachedCameras()
        {
            Assert.Equal(6, camera.GetCount());
            SimulatedCamera.Load("");
            Assert.Equal(0, camera.GetCount());
        }

        [Fact]
        public void OpenSetsGenerationOneGeometryForIcx429()
        {
            var device = Open(0, 1);
            Assert.Equal(299u, device.Settings[72]);
            Assert.Equal(298u, device.Settings[70]);
            Assert.Equal(21.5, camera.GetTemp());
            Assert.Equal("Guider", camera.GetDeviceName());
        }

        [Fact]
        public void OpenSetsGenerationTwoGeometryForIcx285()
        {
            var device = Open(1, 2);
            Assert.Equal(0u, device.Settings[72]);
            Assert.Equal(1050u, device.Settings[70]);
            device.Temperature = -5;
            Assert.Equal(-5, camera.GetTemp());
        }

        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public void OtherSensorsAndBlankEepromGetTheIcx404Settings(int id)
        {
            Open(id, 0);
            Assert.Equal(float.MaxValue, camera.GetTemp());
            // The first pixel is 255 + 100 / 10 + 0 = 265: offset 1 reaches the device as 255 and
            // exposure 10 as 100, as in the high-speed fact.
            Assert.Equal(new[] { 265, 265, 768, 23, 13 }, TakeImage(10, 0, 1));
        }

        [Theory]
        [InlineData(4)]
        [InlineData(6)]
        public void OpenFailsForShortSensorNameOrMissingId(int id)
        {
            Assert.False(camera.Open(id, false, out int generation));
            Assert.Equal(0, generation);
        }

        [Fact]
        public void DeviceNameIsNoneWhenBlankAndBadNameWhenUnreadable()
        {
            Open(0, 1).Eeprom[28] = 40;
            Assert.Equal("Bad Name", camera.GetDeviceName());
            Open(3, 0);
            Assert.Equal("None", camera.GetDeviceName());
        }

        [Fact]
        public void ShortExposureAtHighSpeedUsesFastDualReadoutWithVddOn()
        {
            var device = Open(0, 1);
            // Worked pixel: 255 (Settings[52]) + 1000 / 10 (Settings[54]) + 0 = 355. Gain 50
            // reaches the device as 31 and exposure 100 as 1000.
            Assert.Equal(new[] { 355, 355, 1024, 30, 13 }, TakeImage(100, 50, 1));
            Assert.Equal(1000u, device.Settings[54]);
            Assert.Equal(1u, device.Settings[64]);
            Assert.Equal(3u, device.Settings[68]);
            Assert.Equal(0u, device.Settings[66]);
            Assert.Equal(1u, device.Settings[58]);
            Assert.Equal(31u, device.Settings[50]);
            Assert.Equal(255u, device.Settings[52]);
            Assert.Equal(2u, device.Settings[60]);
        }

        [Fact]
        public void DeinterlaceSelectsSingleExposureOnGenerationOneOnly()
        {
            var first = Open(0, 1);
            TakeImage(10, 0, 1, true);
            Assert.Equal(1u, first.Settings[66]);

            var second = Open(1, 2);
            // The ICX285 has no even field
            Assert.Equal(new[] { 0, 265, 1536, 40, 10 }, TakeImage(10, 0, 1, true));
            Assert.Equal(0u, second.Settings[66]);
        }

        [Fact]
        public void FullSpeedUsesNormalReadoutAndFoldsNegativeOffset()
        {
            var device = Open(5, 0);
            // Odd rows follow the 544 x 253 even ones: 511 + 10 + 160 * 64
            Assert.Equal(new[] { 521, 10761, 544, 23, 13 }, TakeImage(10, 100, 0));
            Assert.Equal(0u, device.Settings[64]);
            Assert.Equal(7u, device.Settings[68]);
            Assert.Equal(63u, device.Settings[50]);
            Assert.Equal(511u, device.Settings[52]);
        }

        [Fact]
        public void AbortEndsALongExposureWhichIsReadSlowAndSingle()
        {
            var device = Open(0, 1);
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                // TakeImage blocks for the whole exposure, so it runs on the pool while this
                // thread sends the aborts.
                Task<bool> image = Task.Run(() => camera.TakeImage(10000, out _, out _, out _, out _, out _, false, 0, 1, false));
                // GetImage clears an abort that comes before it starts, so abort until the image ends,
                // for at most about 5 s of the 10 s exposure.
                for (int i = 0; i < 50 && !image.Wait(100); i++)
                {
                    Assert.True(camera.Abort());
                }
                Assert.True(image.IsCompleted);
                Assert.False(image.Result);
            }
            finally
            {
                Console.SetOut(console);
            }
            // The abort is reported on the console, which is restored before the checks. The long
            // exposure used the same Settings[64] and [68] values as the full-speed fact and the
            // same Settings[66] value as deinterlacing on generation one.
            Assert.Contains("Exposure was aborted", output.ToString());
            Assert.Equal(0u, device.Settings[64]);
            Assert.Equal(7u, device.Settings[68]);
            Assert.Equal(1u, device.Settings[66]);
            Assert.Equal(0u, device.Settings[58]);
        }
    }
}
