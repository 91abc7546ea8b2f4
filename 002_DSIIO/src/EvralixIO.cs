/*
 * Wraps a camera device reached through the Evralix library behind a COM-identified class. Open
 * picks a device by index, reads the CCD model from the device's EEPROM, and sets the sensor
 * geometry, generation and gain mode for that model. TakeImage derives the readout speed, readout
 * mode, Vdd mode, gain and offset from its arguments, then calls GetImage. The device handle,
 * generation and USB 1.0 flag are fields that Open sets, so the other members depend on a
 * successful Open.
 */
using System;
using System.Runtime.InteropServices;
using Evralix;


namespace DSIIO
{
    [Guid("7DB4673A-D3E3-4335-A19A-67413F0A7F0A")]
    public class EvralixIO : IEvralixIO
    {
        #region Constructors
        public EvralixIO()
        {
        }
        #endregion

        #region Members
        private SyleNex evralix;
        private string CCDNumber;
        /// <summary>
        /// EEPROM layout: the serial is at bytes 0–7, the CCD number at 8–27 and the name at 28–59,
        /// each region starting where the previous one ends.
        /// </summary>
        private const int serOffset = 0;
        private const int serLength = 8;
        private const int ccdOffset = 8;
        private const int ccdLength = 20;
        private const int namOffset = 28;
        private const int namLength = 32;

        /// <summary>
        /// 255 / 4 is integer division, so gainFac is 63.0. A gain of 50 gives 50 * 63 / 100 =
        /// 31.5, which is truncated to 31.
        /// </summary>
        private const double gainOs = 0.0;
        private const double gainFac = 255 / 4;

        /// <summary>
        /// Offset maps as offset * 510 - 255, so 0 gives -255, 1 gives 255 and 2 gives 765.
        /// </summary>
        private const double offsetOs = -255;
        private const double offsetFac = 510;

        /// <summary>
        /// TakeImage scales the limits by 10000 and compares them with its exposure argument; Open
        /// raises ExpLimReadoutSpeed to 3600 for ICX285.
        /// </summary>
        int normReadoutDelay = 7;
        int fastReadoutDelay = 3;
        double ExpLimReadoutSpeed = 0.9;
        double ExpLimReadoutMode = 0.9;
        double expLimVDDMode = 10;
        /// <summary>
        /// Open sets generation to 1 for ICX429 and 2 for ICX285, and leaves it alone for other
        /// sensors.
        /// </summary>
        int generation;
        bool isUSB10;
        bool HighGain;
        #endregion

        #region Private Methods

        void getCCDNumber()
        {
            CCDNumber = getString(ccdOffset, ccdLength);
        }

        #endregion

        #region IEvralixIO Members

        public string GetDeviceName()
        {
            try
            {
                return getString(namOffset, namLength);
            }
            catch
            {
                // Any exception, including one from a device that was never opened, yields "Bad
                // Name" instead of propagating.
                return ("Bad Name");
            }
        }

        /// <summary>
        /// Read a generic string from the EEPROM
        /// </summary>
        /// <param name="offset">The offset into the EEPROM</param>
        /// <param name="length">The length of the string to read.</param>
        /// <returns>The string read from the chip. Returns "None" when data is not valid.</returns>
        private string getString(int offset, int length)
        {
            byte[] arrStr = new byte[length];

            arrStr = evralix.GetEepromData(offset, length);

            // A 255 in any of the first three bytes counts as invalid data.
            if (arrStr[0] == 255 || arrStr[1] == 255 || arrStr[2] == 255)
            {
                return "None";
            }

            // Byte 0 holds the length and one byte per character follows, so bytes 3, 'A', 'B',
            // 'C' give "ABC".
            char[] ch = new char[arrStr[0]];

            for (int i = 0; i < arrStr[0]; i++)
            {
                ch[i] = (char)arrStr[i + 1];
            }

            return new string(ch);
        }

        public int GetCount()
        {
            try
            {
                // Any exception counts as zero devices.
                return Util.GetDeviceNames().GetLength(0);
            }
            catch
            {
                return 0;
            }
        }

        public bool Open(int id, bool proOnly, out int gen)
        {
            gen = 0;

            try
            {
                string[] luns;
                luns = Util.GetDeviceNames();

                // id indexes the same list that GetCount measures; an out-of-range id throws, so
                // Open returns false.
                evralix = new SyleNex(luns[id], false);
                evralix.Open();

                if (evralix.BusSpeed == EvralixBusSpeeds.Full)
                {
                    isUSB10 = true;
                }
                else
                {
                    isUSB10 = false;
                }

                getCCDNumber();

                // A CCD number read as invalid defaults to ICX404AK, which then takes the first
                // branch.
                if (CCDNumber == "None")
                {
                    CCDNumber = "ICX404AK";
                }

                // No generation is assigned here, so on a fresh instance GetTemp returns
                // float.MaxValue.
                if (CCDNumber == "ICX254AL" || CCDNumber == "ICX404AK") {
                    HighGain   =  false;
                    evralix.ImgHeight = 488;
                    evralix.ImgOffsetX = 23;
                    evralix.ImgOffsetY = 13;
                }
                // The first six characters select the family; a shorter CCD number makes Substring
                // throw, so Open returns false.
                if (CCDNumber.Substring(0,6) == "ICX429")
                {
                    evralix.RawHeightEven = 299;
                    evralix.RawHeightOdd = 298;
                    evralix.RowCountEven = (ushort)evralix.RawHeightEven;
                    evralix.RowCountOdd = (ushort)evralix.RawHeightOdd;
                    evralix.RawWidth = 795;
                    evralix.RawBpp = 2;
                    evralix.ImgHeight = 577;
                    evralix.ImgWidth = 748;
                    evralix.ImgOffsetX = 30;
                    evralix.ImgOffsetY = 13;
                    gen = 1;
                    generation = 1;
                    expLimVDDMode = 10;
                    HighGain = true;
                }
                else if (CCDNumber.Substring(0,6) == "ICX285")
                {
                    evralix.RawHeightEven = 0;
                    evralix.RawHeightOdd = 1050;
                    evralix.ImgHeight = 1024;
                    evralix.RawWidth = 1438;
                    evralix.ImgWidth = 1360;
                    evralix.ImgOffsetX = 40;
                    evralix.ImgOffsetY = 10;
                    evralix.RawBpp = 2;
                    evralix.RowCountEven = (ushort)evralix.RawHeightEven;
                    evralix.RowCountOdd = (ushort)evralix.RawHeightOdd;
                    gen = 2;
                    generation = 2;
                    expLimVDDMode = 3600;
                    HighGain = false;
                    ExpLimReadoutSpeed = 3600;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        public double GetTemp()
        {
            // Only sensors with a generation above 0 read Temp; the others get float.MaxValue.
            if (generation > 0)
            {
                return evralix.Temp;
            }
            else
            {
                return float.MaxValue;
            }
        }

        public bool Abort()
        {
            evralix.AbortExposure();
            return true;
        }

        public bool TakeImage(int iExposure, out Int32 lpBuf1, out Int32 lpBuf2,
            out Int32 rawWidth, out Int32 imgOffsetX, out Int32 imgOffsetY,
            bool fastMode, Int32 gain, Int32 offset, bool deinterlace)
        {
            // Parameters must have value
            rawWidth = 0;
            lpBuf1 = 0;
            lpBuf2 = 0;
            imgOffsetX = 0;
            imgOffsetY = 0;
            

            int lpWidth, lpHeight, lpRowSpacing, lpPixelSpacing, lpExtra1, lpExtra2;
            IntPtr buf1, buf2;

            try
            {

                // The device receives ten times the argument, so 500 becomes 5000.
                evralix.ExposureTime = (uint)(iExposure * 10);

                // Generation 2 sensors never deinterlace, so for them only the exposure limit
                // picks the readout mode.
                if (this.generation > 1)
                {
                    deinterlace = false;
                }

                if (this.isUSB10)
                {
                    evralix.ReadoutSpeed = EvralixReadoutSpeed.Normal;
                    evralix.NormalModeReadoutDelay = (ushort)normReadoutDelay;
                }
                else
                {
                    // With the default limit of 0.9 the threshold is 9000, so an exposure of 5000
                    // reads out at high speed; for ICX285 the threshold becomes 36,000,000.
                    if ((double)iExposure < ExpLimReadoutSpeed * 10000)
                    {
                        evralix.ReadoutSpeed = EvralixReadoutSpeed.High;
                        evralix.NormalModeReadoutDelay = (ushort)fastReadoutDelay;
                    }
                    else
                    {
                        evralix.ReadoutSpeed = EvralixReadoutSpeed.Normal;
                        evralix.NormalModeReadoutDelay = (ushort)normReadoutDelay;
                    }
                }

                // Single exposure is used above 9000 at the default limit, or whenever
                // deinterlacing.
                if ((double)iExposure > ExpLimReadoutMode * 10000 | deinterlace)
                {
                    evralix.ReadoutMode = EvralixReadoutMode.SingleExposure;
                }
                else
                {
                    evralix.ReadoutMode = EvralixReadoutMode.DualExposure;
                }

                // Vdd mode uses the same threshold as readout speed, even on USB 1.0 devices.
                if ((double)iExposure < ExpLimReadoutSpeed * 10000)
                {
                    evralix.VddMode = EvralixVddMode.AlwaysOn;
                }
                else
                {
                    evralix.VddMode = EvralixVddMode.Automatic;
                }

                evralix.Gain = (uint)(gain * gainFac / 100 + gainOs);
                int offsetTest = (int)(offset * offsetFac + offsetOs);
                // A negative value is sent as its magnitude plus 256, so offset 0 gives -255,
                // which is sent as 511.
                if (offsetTest < 0)
                {
                    offsetTest = (offsetTest * -1) + 256;
                }
                evralix.Offset = (uint)(offsetTest);
                evralix.FlushMode = EvralixFlushMode.Never;

                evralix.GetImage(out buf1, out buf2, out rawWidth, out lpWidth, out lpHeight, out lpRowSpacing, out lpPixelSpacing, out lpExtra1, out lpExtra2, out imgOffsetX, out imgOffsetY);

                // The checked casts throw OverflowException when an address exceeds 32 bits, and
                // the catch turns that into false.
                lpBuf2 = checked((Int32)buf2);
                lpBuf1 = checked((Int32)buf1);
            }
            catch (Exception ex)
            {
                // Errors are written to the console and the method returns false.
                Console.WriteLine(ex.ToString());
                return false;
            }



            return true;
        }
        #endregion
    }
}
