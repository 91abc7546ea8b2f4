using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices;

namespace Evralix
{
	public class SyleNex : UsbDevice
	{
		#region SyleNex.Exceptions

		// USB 1.1 full speed transfer size limit
		private const int MaxUSBBufferSize = 256 * 1024;

		// USB 2.0 high speed transfer size limit
		private const int MaxUSB2BufferSize = 4 * 1024 * 1024;

		#endregion SyleNex.Exceptions

		#region SyleNex.Events

		private event SyleNexNotifyBool NotifyExposingEvent;
		public event SyleNexNotifyBool NotifyExposing
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { NotifyExposingEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { NotifyExposingEvent -= value; }
		}

		private event SyleNexNotifyBool NotifyAbortableEvent;
		public event SyleNexNotifyBool NotifyAbortable
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { NotifyAbortableEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { NotifyAbortableEvent -= value; }
		}

		private event SyleNexNotifyBool NotifyRemovedEvent;
		public event SyleNexNotifyBool NotifyRemoved
		{
			[MethodImpl(MethodImplOptions.Synchronized)] add { NotifyRemovedEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)] remove { NotifyRemovedEvent -= value; }
		}

		#endregion SyleNex.Events

		#region SyleNex.Constructors

		public SyleNex(string symbolicName, bool simulationMode) : base (symbolicName)
		{
			this.simulationMode = simulationMode;
		}

		#endregion

		#region Public Methods

		// Requires before use
		public void Open()
		{
			// The base connection is opened first. Any failure below reaches the outer catch,
			// which closes it and rethrows with the original stack.
			base.Open();

			try
			{
				// Check driver status
				try
				{
					CheckDriver();
				}
				catch (Exception x)
				{
					throw new SyleNexException(SyleNexError.DriverNotResponding, x);
				}

				#region 2D Specific Device Check

				// In simulation mode only the driver is checked. Version, status and timeouts stay
				// unset, and Command will throw.
				if (simulationMode)
				{
					// Skip device commands
					return;
				}

				// Check device presence
				try
				{
					Command(DeviceCommand.CMD_PING);
					Command(DeviceCommand.CMD_RESET);
				}
				catch (Exception x)
				{
					throw new SyleNexException(SyleNexError.DeviceNotResponding, x);
				}

				// Get device/firmware version information
				try
				{
					GetVersion( out imagerFamily, out imagerModel, out firmwareVersion, out firmwareRevision );
				}
				catch (Exception x)
				{
					throw new SyleNexException(SyleNexError.DeviceNotSupported, "Could not get device/firmware version information.", x);
				}

				// Verify device/firmware version compatibility
				if (imagerFamily != (byte)IMAGER_FAMILY || imagerModel != (byte)IMAGER_MODEL ||
					firmwareVersion < FIRMWARE_VERSION_MIN || firmwareVersion > FIRMWARE_VERSION_MAX)
					throw new SyleNexException(SyleNexError.DeviceNotSupported, string.Format("Unsupported imager version ({0}.{1}.{2}.{3}).", imagerFamily, imagerModel, firmwareVersion, firmwareRevision));

				// Get status information
				try
				{
					byte busSpd;
					byte fwDebug;
					byte n3;
					byte n4;
					GetStatus( out busSpd, out fwDebug, out n3, out n4 );
					this.busSpeed = (EvralixBusSpeeds)busSpd;
					this.fwDebug = fwDebug == 1;
				}
				catch (Exception x)
				{
					throw new SyleNexException(SyleNexError.CommandFailed, "Could not get status information.", x);
				}

				// Verify bus speed
				if ((this.busSpeed != EvralixBusSpeeds.Full) && (this.busSpeed != EvralixBusSpeeds.High))
					throw new SyleNexException(SyleNexError.DeviceNotSupported, "Unsupported bus speed.");

				// Calculate and set timeout values based on bus speed
				try
				{
					CalculateAndSetTimeouts();
				}
				catch (Exception x)
				{
					throw new SyleNexException(SyleNexError.CommandFailed, "Could not set timeout values.", x);
				}

				#endregion
			}

			catch (Exception x)
			{
				// A problem occurred, so close the driver and pipes
				Close();
				throw;
			}
		}

		// Get device family/model
		public byte ImagerFamily { get { return imagerFamily; } }
		public byte ImagerModel { get { return imagerModel; } }

		// Get firmware version/revision
		public byte FirmwareVersion { get { return firmwareVersion; } }
		public byte FirmwareRevision { get { return firmwareRevision; } }

		// Does firmware have debug turned on
		public bool FirmwareDebugMode { get { return fwDebug; } }

		// Is driver open/available?
		public bool DriverReady
		{
			// Any exception from CheckDriver reports false.
			get
			{
				try
				{
					CheckDriver();
					return true;
				}
				catch
				{
					return false;
				}
			}
		}

		// Is device open/available?
		public bool DeviceReady
		{
			// Checks the driver, then pings the device unless in simulation mode. Any failure
			// reports false.
			get
			{
				try
				{
					// Verify driver is ready
					if (!DriverReady)
						return false;

					if (simulationMode)
						// No need to check device
						return true;

					// Verify device is ready
					Command(DeviceCommand.CMD_PING);
					return true;
				}
				catch
				{
					return false;
				}
			}
		}

		// Has device/driver been removed?
		public bool WasRemoved { get { return wasRemoved; } }

		// Get USB bus speed
		public EvralixBusSpeeds BusSpeed { get { return busSpeed; } }

		// Get/set mode to read test pattern (versus generating the pattern in software)
		public bool TestPatternMode { get { return testPatternMode; } set { testPatternMode = value; evenMemory = oddMemory = null; } }

		// Get/Set gain (pre-amp)
		public uint Gain { get { return Command(DeviceCommand.CMD_GET_GAIN); } set { Command(DeviceCommand.CMD_SET_GAIN, value); } }

		// Get/Set offset
		public uint Offset { get { return Command(DeviceCommand.CMD_GET_OFFSET); } set {Command(DeviceCommand.CMD_SET_OFFSET, value); } }

		// Get/Set exposure time in 100uS units
		public uint ExposureTime { get { return Command(DeviceCommand.CMD_GET_EXP_TIME); } set { Command(DeviceCommand.CMD_SET_EXP_TIME, value); } }

		// Get/Set normal mode readout delay
		public ushort NormalModeReadoutDelay { get { return (ushort)Command(DeviceCommand.CMD_GET_NORM_READOUT_DELAY); } set { Command(DeviceCommand.CMD_SET_NORM_READOUT_DELAY, value); } }

		// Get/Set number of rows in CCD odd half (Nr)
		public ushort RowCountOdd { get { return (ushort)Command(DeviceCommand.CMD_GET_ROW_COUNT_ODD); } set { Command(DeviceCommand.CMD_SET_ROW_COUNT_ODD, value); } }

		// Get/Set number of rows in CCD even half (Nc)
		public ushort RowCountEven { get { return (ushort)Command(DeviceCommand.CMD_GET_ROW_COUNT_EVEN); } set { Command(DeviceCommand.CMD_SET_ROW_COUNT_EVEN, value); } }

		// Get temperature in celsius
		public double Temp { get { int temp = (int)Command(DeviceCommand.CMD_GET_TEMP); temp >>= 7; if ((temp & 256) != 0) temp -= 512; return (double)temp / 2.0; } }

		// Get/Set exposure mode
		public EvralixExposureMode ExposureMode { get { return (EvralixExposureMode)Command(DeviceCommand.CMD_GET_EXP_MODE); } set { Command(DeviceCommand.CMD_SET_EXP_MODE, (uint)value); } }

		// Get/Set VDD mode
		public EvralixVddMode VddMode { get { return (EvralixVddMode)Command(DeviceCommand.CMD_GET_VDD_MODE); } set { Command(DeviceCommand.CMD_SET_VDD_MODE, (uint)value); } }

		// Get/Set flush mode
		public EvralixFlushMode FlushMode { get { return (EvralixFlushMode)Command(DeviceCommand.CMD_GET_FLUSH_MODE); } set { Command(DeviceCommand.CMD_SET_FLUSH_MODE, (uint)value); } }

		// Get/Set clean mode
		public EvralixCleanMode CleanMode { get { return (EvralixCleanMode)Command(DeviceCommand.CMD_GET_CLEAN_MODE); } set { Command(DeviceCommand.CMD_SET_CLEAN_MODE, (uint)value); } }

		// Get/Set readout speed
		public EvralixReadoutSpeed ReadoutSpeed { get { return (EvralixReadoutSpeed)Command(DeviceCommand.CMD_GET_READOUT_SPD); } set { Command(DeviceCommand.CMD_SET_READOUT_SPD, (uint)value); } }

		// Get/Set readout mode
		public EvralixReadoutMode ReadoutMode { get { return (EvralixReadoutMode)Command(DeviceCommand.CMD_GET_READOUT_MODE); } set { Command(DeviceCommand.CMD_SET_READOUT_MODE, (uint)value); CalculateAndSetTimeouts(); } }

		// Get device timestamp
		public uint Timestamp { get { return Command(DeviceCommand.CMD_GET_TIMESTAMP); } }

		// Turn device power supply off/on
		public bool PowerSupply { set { Command(value ? DeviceCommand.CMD_PS_ON : DeviceCommand.CMD_PS_OFF); } }

		// Turn device CCD VDD off/on
		public bool CcdVdd { set { Command(value ? DeviceCommand.CMD_CCD_VDD_ON : DeviceCommand.CMD_CCD_VDD_OFF); } }

		// Get/Set AD register
		public ushort GetAdRegister(EvralixAdRegister register) { return (ushort)Command(DeviceCommand.CMD_AD_READ, (uint)register); }
		/// <summary>
		/// The low 9 bits carry the value and the register number sits above them. The whole word
		/// is sent as 16 bits, so register numbers must fit in 7 bits.
		/// </summary>
		public void SetAdRegister(EvralixAdRegister register, uint val) { Command(DeviceCommand.CMD_AD_WRITE, ((uint)register << 9) | (val & 0x1ff)); }

		// Get/set device's VID/PID from/to AT90USBKey hardware persistent EEPROM
		public VidPid EepromVidPid { get { return new VidPid((uint)Command(DeviceCommand.CMD_GET_EEPROM_VIDPID)); } set { Command(DeviceCommand.CMD_SET_EEPROM_VIDPID, value.ToUInt()); } }

		// Get/Set flag to calculate average framerate
		public bool CalculateAverageFramerate
		{
			get { return calculateRate; }
			set { calculateRate = value; }
		}

		// Reset framerate calculations
		public void ResetAverageFramerate()
		{
			rateTotalTime = 0;
			rateExposures = 0;
		}

		// Get average framerate since last reset
		public double GetAverageFramerate()
		{
			// Any exception during the calculation, or no time counted yet, yields 0.0.
			try
			{
				// 10,000,000 ticks per second. For example, 3 exposures over 15,000,000 ticks give
				// 2 frames per second.
				double seconds = (double)rateTotalTime / (double)(10 * 1000 * 1000);
				return (seconds == 0) ? 0.0 : (double)rateExposures / seconds;
			}
			catch
			{
				return 0.0;
			}
		}

		public string GetDriverSettings()
		{
			// Errors are returned in the text rather than thrown.
			try
			{
				StringBuilder sb = new StringBuilder();
				uint[] packetSizes = GetMaxPacketSizes();
				uint[] transferSizes = GetMaxTransferSizes();
				uint[] timeoutSizes = GetTransferTimeouts();

				sb.AppendFormat("Packets: {0}/{1}/{2}\r\n", packetSizes[0], packetSizes[1], packetSizes[2]);
				sb.AppendFormat("Transfers: {0}/{1}/{2}\r\n", transferSizes[0], transferSizes[1], transferSizes[2]);
				sb.AppendFormat("Timeouts: {0}/{1}/{2}\r\n", timeoutSizes[0], timeoutSizes[1], timeoutSizes[2]);

				return sb.ToString();
			}
			catch (Exception x)
			{
				return "GetDriverSettings failed:  " + x.Message;
			}
		}

		// Erase device's If2DL EEPROM content
		public void EraseEeprom()
		{
			// Erase and reload EEPROM
			Command(DeviceCommand.CMD_ERASE_EEPROM);
		}

		// Get length of device's EEPROM for If2DL data
		public int GetEepromLength()
		{
			// -1 marks the value as not yet read. It is fetched from the device once and then
			// cached.
			if (eepromLength < 0)
				eepromLength = (int)Command(DeviceCommand.CMD_GET_EEPROM_LENGTH);

			return eepromLength;
		}

		// Get byte from device's If2DL EEPROM at specified offset
		public byte GetEepromByte(int offset)
		{
			// Get EEPROM byte
			return (byte)Command(DeviceCommand.CMD_GET_EEPROM_BYTE, (uint)offset);
		}

		// Set byte to device's If2DL EEPROM at specified offset
		public void SetEepromByte(int offset, byte val)
		{
			// Set EEPROM byte
			Command(DeviceCommand.CMD_SET_EEPROM_BYTE, (uint)offset | ((uint)val << 8));
		}

		// Get range of bytes from device's If2DL EEPROM at specified offset
		public byte[] GetEepromData(int offset, int length)
		{
			// Reading stops at the EEPROM length. Requested bytes past the end stay zero in the
			// returned array.
			int max = GetEepromLength();
			byte[] data = new byte[length];

			for (int i = 0; i < length; i++)
			{
				// Check for end of data
				if (offset >= max)
					break;

				// Get byte
				data[i] = GetEepromByte(offset++);
			}

			return data;
		}

		// Get range of bytes from device's If2DL EEPROM at beginning offset
		public byte[] GetEepromData(int length) { return GetEepromData(0, length); }

		// Get all of device's If2DL EEPROM bytes
		public byte[] GetEepromData() { return GetEepromData(0, GetEepromLength()); }

		// Set range of bytes to device's If2DL EEPROM at specified offset
		public void SetEepromData(byte[] data, int offset, int length)
		{
			// Writes stop at the EEPROM length. Bytes beyond it are silently skipped.
			int max = GetEepromLength();

			for (int i = 0; i < length; i++)
			{
				// Check for end of data
				if (offset >= max)
					break;

				// Set byte
				SetEepromByte(offset++, data[i]);
			}
		}

		// Set range of bytes to device's If2DL EEPROM at beginning offset
		public void SetEepromData(byte[] data, int offset) { SetEepromData(data, offset, data.Length); }

		// Set range of bytes to device's If2DL EEPROM at beginning offset
		public void SetEepromData(byte[] data) { SetEepromData(data, 0, data.Length); }

		// Get debug value
		public ushort GetDebugValue(byte code)
		{
			return (ushort)Command(DeviceCommand.CMD_GET_DEBUG_VALUE, (uint)code);
		}

		#region Exposure/Image Methods

		// Signal background worker to abort exposure
		public void AbortExposure()
		{
			abortRequested = true;
		}

		// Reset device, aborting any pending exposure
		public void ResetDevice()
		{
			// Requests an abort, then waits up to timeoutImage for exposing to clear before the
			// reset command.
			WaitForImage(true, timeoutImage);
			Command(DeviceCommand.CMD_RESET);
		}

		// Get image from device
		public void GetImage(out IntPtr evenBuffer, out IntPtr oddBuffer,
							out int p_rawWidth, out int p_rawHeightEven, out int p_rawHeightOdd, out int p_rawHeight, out int p_rawBpp,
							out int p_imgWidth, out int p_imgHeight, out int p_imgOffsetX, out int p_imgOffsetY)
		{
			#region Setup

			int rawWidth = 0;

			// Verify not in simulation mode
			if (simulationMode)
				throw new SyleNexException(SyleNexError.Internal, "No imaging allowed in simulation mode!");

			// Get exclusive access
			lock (this)
			{
				// Get average framerate time-stamp
				long rateTickEnter = calculateRate ? DateTime.Now.Ticks : 0;

				// Clear abort flag
				abortRequested = false;

				// Get settings
				EvralixReadoutMode readoutMode = ReadoutMode;
				uint exposureTime = ExposureTime;

				// Clear output data
				evenBuffer = IntPtr.Zero;
				oddBuffer = IntPtr.Zero;

				// Check for test pattern mode
				if (testPatternMode)
				{
					// Test-pattern geometry is fixed and does not use the public geometry fields.
					p_rawWidth = rawWidth = 540;
					p_rawHeightEven = 253;
					p_rawHeightOdd = 252;
					p_rawHeight = p_rawHeightEven + p_rawHeightOdd;
					p_rawBpp = 2;
					p_imgWidth = p_rawWidth;
					p_imgHeight = p_rawHeight;
					p_imgOffsetX = 0;
					p_imgOffsetY = 0;
				}
				else
				{
					#region

					// Determine correct width based on bus speed if necessary
					switch (busSpeed)
					{
						// The row byte count is rounded up past the next 64-byte boundary, then
						// halved. 537 * 2 = 1074; 1074 / 64 = 16; 17 * 64 = 1088; 1088 / 2 = 544.
						// An exact multiple still gains a whole extra block.
						case EvralixBusSpeeds.Full:
							rawWidth = RawWidth * RawBpp;
							rawWidth = ((rawWidth / 64) + 1) * 64 / 2;
							break;
						// Same rounding on 512-byte boundaries. 1074 / 512 = 2; 3 * 512 = 1536;
						// 1536 / 2 = 768.
						case EvralixBusSpeeds.High:
							rawWidth = RawWidth * RawBpp;
							rawWidth = ((rawWidth / 512) + 1) * 512 / 2;
							break;
						default:
							throw new SyleNexException(SyleNexError.DeviceNotSupported, "Could not determine USB bus speed");
					}

					// Setup output values
					p_rawWidth = rawWidth;
					p_rawHeightEven = RawHeightEven;
					p_rawHeightOdd = RawHeightOdd;
					// A zero RawHeight means the sum of both halves.
					p_rawHeight = (RawHeight == 0) ? RawHeightEven + RawHeightOdd : RawHeight;
					p_rawBpp = RawBpp;
					p_imgWidth = ImgWidth;
					p_imgHeight = ImgHeight;
					p_imgOffsetX = ImgOffsetX;
					p_imgOffsetY = ImgOffsetY;

					#endregion
				}
				#endregion

				#region Memory

				// Re/create memory?
				if ((oddMemory == null) || (oddMemory.ImageSize != (rawWidth * RawHeightOdd * RawBpp)) ||
					((RawHeightEven != 0) && ((evenMemory == null) || (evenMemory.ImageSize != (rawWidth * RawHeightEven * RawBpp)))))
				{
					// Allocate correct size for image data
					if (RawHeightEven != 0)
						evenMemory = new MemBitmap(rawWidth, RawHeightEven, PixelFormat.Format16bppGrayScale);
					oddMemory = new MemBitmap(rawWidth, RawHeightOdd, PixelFormat.Format16bppGrayScale);
				}

				// Setup output parameters from memory pixel buffers
				if (RawHeightEven != 0)
					evenBuffer = evenMemory.Pixels;
				oddBuffer = oddMemory.Pixels;

				#endregion

				#region Exposure/Readout

				// Indicate exposing
				SetExposing(true);
				try
				{
					#region Exposure

					// Initiate exposure
					try
					{
						if (testPatternMode)
							Command(DeviceCommand.CMD_TEST_PATTERN);
						else
							Command(DeviceCommand.CMD_TRIGGER);
					}
					catch (Exception x)
					{
						throw new SyleNexException(SyleNexError.ExposureFailed, "Unable to trigger exposure.", x);
					}

					// Fake exposure end?
					if (TestPatternMode == false)
					{
						try
						{
							// Exposure time in milliseconds
							uint exposureMillis = (exposureTime / 10);

							// Check for long exposure
							if (exposureMillis > TIME_MIN_ABORTABLE)
							{
								// Calculate exposure end time in milliseconds
								long exposureEnd = DateTime.Now.AddMilliseconds(exposureMillis - TIME_MIN_ABORTABLE).Ticks;

								// Enable abort
								SetAbortable(true);

								// Calculate remaining exposure time from device
								while ((abortRequested == false) && ((Command(DeviceCommand.CMD_GET_EXP_TIMER_COUNT) > (TIME_MIN_ABORTABLE * 100.0 / 10.0 * 0.75))))
								{
									// Abort requests are seen at most about every half second.
									Thread.Sleep(500);
								}

								// Disable abort
								SetAbortable(false);
							}
						}
						catch (Exception x) { throw new SyleNexException(SyleNexError.Unknown, x); }
					}

					// Check for abort
					if (abortRequested)
						throw new SyleNexException(SyleNexError.ExposureAborted);

					#endregion

					#region Image

					// Read Images
					try
					{
						if (busSpeed == EvralixBusSpeeds.Full)
						{
							// USB buffer limited to 256k pages, so read buffers in page-sized pieces
							if (RawHeightEven != 0)
							{
								ReadBuffer(DevicePipeId.Image, evenMemory.Pixels, MaxUSBBufferSize);
								ReadBuffer(DevicePipeId.Image, evenMemory.Pixels + MaxUSBBufferSize, (uint)evenMemory.ImageSize - MaxUSBBufferSize);
							}
	
							ReadBuffer(DevicePipeId.Image, oddMemory.Pixels, MaxUSBBufferSize);
							ReadBuffer(DevicePipeId.Image, oddMemory.Pixels + MaxUSBBufferSize, (uint)oddMemory.ImageSize - MaxUSBBufferSize);
						}
						else
						{
							if (RawHeightEven != 0)
							{
								// Even and odd halves arrive in that order on the image pipe.
								ReadBuffer(DevicePipeId.Image, evenMemory.Pixels, (uint)evenMemory.ImageSize);
								ReadBuffer(DevicePipeId.Image, oddMemory.Pixels, (uint)(oddMemory.ImageSize));
							}
							else
							{
								// USB buffer limited to 4M, so read buffers in chunk-sized pieces ...
								for (int i = 0; ((i * (int) MaxUSB2BufferSize) < oddMemory.ImageSize); i++)
									ReadBuffer(DevicePipeId.Image, oddMemory.Pixels + i * MaxUSB2BufferSize, (uint)Math.Min(MaxUSB2BufferSize, oddMemory.ImageSize - i * MaxUSB2BufferSize));
							}
						}
					}
					catch (Exception x)
					{
						throw new SyleNexException(SyleNexError.ImageTransferFailed, x);	
					}

					// Calculate average framerate?
					if (calculateRate)
					{
						// DateTime ticks are 100 ns, so this total measures time from entry to end
						// of readout.
						rateTotalTime += DateTime.Now.Ticks - rateTickEnter;
						rateExposures++;
					}

					#endregion
				}
				catch (Exception x)
				{
					// Reset device, and setup for reset on next trigger
					try
					{
						Command(DeviceCommand.CMD_ABORT);
						Command(DeviceCommand.CMD_RESET);
					}
					catch { }

					// Pass up exception
					throw x;
				}
				finally
				{
					// Indicate not exposing
					SetExposing(false);

					// Indicate not abortable
					SetAbortable(false);
				}
				#endregion
			}
		}
		#endregion EvralixCamera.Methods

		#endregion SyleNex.Public Methods

		#region SyleNex.Protected Methods

		#region Event methods

		// Notify event subscribers with new exposing state
		protected void SetExposing(bool val)
		{
			// Subscribers are notified only on a change of state, so repeated calls with the same
			// value are silent.
			if (exposing != val)
			{
				exposing = val;
				if (NotifyExposingEvent != null)
					NotifyExposingEvent(this, val);
			}
		}

		// Notify event subscribers with new abortable state
		protected void SetAbortable(bool val)
		{
			// As with SetExposing, the event fires only on a change.
			if (abortable != val)
			{
				abortable = val;
				if (NotifyAbortableEvent != null)
					NotifyAbortableEvent(this, val);
			}
		}

		#endregion SetMethods

		#region DefaultMethods

		protected void CalculateAndSetTimeouts()
		{
			// Calculate timeouts based on bus speed
			switch (busSpeed)
			{
				case EvralixBusSpeeds.Full:
					timeoutRequest = 1000;
					timeoutResponse = 1000;
					timeoutImage = 6000;
					break;
				case EvralixBusSpeeds.High:
					timeoutRequest = 1000;
					timeoutResponse = 1000;
					timeoutImage = 4000;
					break;
			}

			// Check for long exposure mode?
			if (ReadoutMode == EvralixReadoutMode.SingleExposure)
			{
				// Double default timeouts
				timeoutRequest *= 2;
				timeoutResponse *= 2;
				timeoutImage *= 2;
			}

			// Set timeouts
			SetTransferTimeout(0, timeoutRequest);
			SetTransferTimeout(1, timeoutResponse);
			SetTransferTimeout(2, timeoutImage);
		}

		protected void GetVersion(out byte family, out byte model, out byte version, out byte revision)
		{
			// Get device/firmware version information
			uint response = Command(DeviceCommand.CMD_GET_VERSION);

			// Setup to read binary data from response dword
			MemoryStream memoryStream = new MemoryStream();
			// BinaryWriter writes the uint little-endian, so family is the lowest byte of the
			// response and revision the highest.
			BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
			binaryWriter.Write(response);
			MemoryStream ms = new MemoryStream(memoryStream.GetBuffer(), false);
			BinaryReader br = new BinaryReader(ms);

			// Return version info
			family = br.ReadByte();
			model = br.ReadByte();
			version = br.ReadByte();
			revision = br.ReadByte();
		}

		protected void GetStatus(out byte busSpeed, out byte debugging, out byte notUsed3, out byte notUsed4)
		{
			// Get status information
			uint response = Command(DeviceCommand.CMD_GET_STATUS);

			// Setup to read binary data from response dword
			MemoryStream memoryStream = new MemoryStream();
			// Same little-endian layout as GetVersion: bus speed in the lowest byte, debug flag in
			// the next.
			BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
			binaryWriter.Write(response);
			MemoryStream ms = new MemoryStream(memoryStream.GetBuffer(), false);
			BinaryReader br = new BinaryReader(ms);

			// Return status info
			busSpeed = br.ReadByte();
			debugging = br.ReadByte();
			notUsed3 = br.ReadByte();
			notUsed4 = br.ReadByte();
		}

		// Send command to device (no setting, byte, short, or int result)
		protected uint Command(DeviceCommand command)
		{
			return Command(command, 0);
		}

		// Send command/setting to device (no setting, byte, short, or int result)
		protected uint Command(DeviceCommand command, uint setting)
		{
			// Allow no device commands in simulation mode
			if (simulationMode)
				throw new SyleNexException(SyleNexError.Internal, "No commands allowed in simulation mode!");

			// Get exclusive access
			byte[] commandOut;
			// Monitor locks are reentrant, so GetImage can hold this lock while calling Command.
			lock (this)
			{
				// Kludge:  Check for wasRemoved device
				if (wasRemoved)
				{
					// Consider this a software remove?
					if (wasNotified == false)
					{
						if (NotifyRemovedEvent != null)
							NotifyRemovedEvent(this, true);
						wasNotified = true;
					}
					throw new SyleNexException(SyleNexError.DeviceWasRemoved);
				}

				#region Request
				
				// Get new command-ID
				commandId++;

				// Build command request, ready to send to device
				switch (command)
				{
					// Just commands, no settings

					case DeviceCommand.CMD_PING:
					case DeviceCommand.CMD_RESET:
					case DeviceCommand.CMD_ABORT:
					case DeviceCommand.CMD_TRIGGER:

					case DeviceCommand.CMD_GET_VERSION:
					case DeviceCommand.CMD_GET_STATUS:
					case DeviceCommand.CMD_GET_TIMESTAMP:
					case DeviceCommand.CMD_GET_EEPROM_LENGTH:
					case DeviceCommand.CMD_GET_GAIN:
					case DeviceCommand.CMD_GET_OFFSET:
					case DeviceCommand.CMD_GET_EXP_TIME:
					case DeviceCommand.CMD_GET_EXP_MODE:
					case DeviceCommand.CMD_GET_VDD_MODE:
					case DeviceCommand.CMD_GET_FLUSH_MODE:
					case DeviceCommand.CMD_GET_CLEAN_MODE:
					case DeviceCommand.CMD_GET_READOUT_SPD:
					case DeviceCommand.CMD_GET_READOUT_MODE:
					case DeviceCommand.CMD_GET_NORM_READOUT_DELAY:
					case DeviceCommand.CMD_GET_ROW_COUNT_ODD:
					case DeviceCommand.CMD_GET_ROW_COUNT_EVEN:
					case DeviceCommand.CMD_GET_TEMP:
					case DeviceCommand.CMD_GET_EXP_TIMER_COUNT:

					case DeviceCommand.CMD_PS_ON:
					case DeviceCommand.CMD_PS_OFF:
					case DeviceCommand.CMD_CCD_VDD_ON:
					case DeviceCommand.CMD_CCD_VDD_OFF:
					case DeviceCommand.CMD_TEST_PATTERN:

					case DeviceCommand.CMD_GET_EEPROM_VIDPID:
					case DeviceCommand.CMD_ERASE_EEPROM:

						// The first byte is the packet length: three header bytes (length,
						// command-id, command) plus 0, 1, 2 or 4 setting bytes. That gives 3, 4, 5
						// and 7.
						commandOut = BufferUtil.BuildBuffer(false, (byte)3, commandId, (byte)command);
						break;

					// 8-bit settings

					case DeviceCommand.CMD_GET_EEPROM_BYTE:
					case DeviceCommand.CMD_SET_GAIN:
					case DeviceCommand.CMD_SET_EXP_MODE:
					case DeviceCommand.CMD_SET_VDD_MODE:
					case DeviceCommand.CMD_SET_FLUSH_MODE:
					case DeviceCommand.CMD_SET_CLEAN_MODE:
					case DeviceCommand.CMD_SET_READOUT_SPD:
					case DeviceCommand.CMD_SET_READOUT_MODE:

					case DeviceCommand.CMD_AD_READ:
					case DeviceCommand.CMD_GET_DEBUG_VALUE:
						// Only the low 8 bits of setting are sent.
						commandOut = BufferUtil.BuildBuffer(false, (byte)4, commandId, (byte)command, (byte)setting);
						break;

					// 16-bit settings

					case DeviceCommand.CMD_SET_EEPROM_BYTE:
					case DeviceCommand.CMD_SET_OFFSET:
					case DeviceCommand.CMD_SET_NORM_READOUT_DELAY:
					case DeviceCommand.CMD_SET_ROW_COUNT_ODD:
					case DeviceCommand.CMD_SET_ROW_COUNT_EVEN:
					case DeviceCommand.CMD_AD_WRITE:
						// Only the low 16 bits of setting are sent. Packed values from
						// SetAdRegister and SetEepromByte must fit in 16 bits.
						commandOut = BufferUtil.BuildBuffer(false, (byte)5, commandId, (byte)command, (ushort)setting);
						break;

					// 32-bit settings

					case DeviceCommand.CMD_SET_EXP_TIME:
					case DeviceCommand.CMD_SET_EEPROM_VIDPID:
						commandOut = BufferUtil.BuildBuffer(false, (byte)7, commandId, (byte)command, setting);
						break;

					default:
						throw new Exception("Unsupported device command.");
				}

				// Send command request to device
				try
				{
					Write(commandOut);
				}
				catch (Exception x)
				{
					// Check for removed device
					if (x is Win32.Win32Exception)
					{
						Win32.Win32Exception w32x = x as Win32.Win32Exception;
						if (w32x.Code == Win32.LastError.Code.ERROR_ACCESS_DENIED)
							wasRemoved = true;
					}
					throw new SyleNexException(SyleNexError.CommandFailed, "Could not send command to device.", x);
				}
				#endregion

				#region Response

				// Get response
				byte[] response;
				try
				{
					response = ReadBytes(DevicePipeId.Response, 64);
				}
				catch (Exception x)
				{
					throw new SyleNexException(SyleNexError.CommandFailed, "Could not get command result.", x);
				}

				// Check result size
				if (response.Length < 3)
					throw new SyleNexException(SyleNexError.CommandFailed, "Response length too small.");

				// Check response-length vs actual length
				if (response[0] != response.Length)
					throw new SyleNexException(SyleNexError.CommandFailed, "Response length error.");

				// Check response-id vs expected command-id
				if (response[1] != commandId)
					throw new SyleNexException(SyleNexError.CommandFailed, "Response id mismatch.");

				// Check response-code
				if (response[2] != (byte)DeviceResponse.CMD_ACK)
					throw new SyleNexException(SyleNexError.CommandRejected);

				int resultLength;

				// Determine result length, if any
				switch (command)
				{
					// No result

					case DeviceCommand.CMD_PING:
					case DeviceCommand.CMD_RESET:
					case DeviceCommand.CMD_ABORT:
					case DeviceCommand.CMD_TRIGGER:
					case DeviceCommand.CMD_SET_EEPROM_BYTE:
					case DeviceCommand.CMD_SET_GAIN:
					case DeviceCommand.CMD_SET_OFFSET:
					case DeviceCommand.CMD_SET_EXP_TIME:
					case DeviceCommand.CMD_SET_EXP_MODE:
					case DeviceCommand.CMD_SET_VDD_MODE:
					case DeviceCommand.CMD_SET_FLUSH_MODE:
					case DeviceCommand.CMD_SET_CLEAN_MODE:
					case DeviceCommand.CMD_SET_READOUT_SPD:
					case DeviceCommand.CMD_SET_READOUT_MODE:
					case DeviceCommand.CMD_SET_NORM_READOUT_DELAY:
					case DeviceCommand.CMD_SET_ROW_COUNT_ODD:
					case DeviceCommand.CMD_SET_ROW_COUNT_EVEN:
					case DeviceCommand.CMD_PS_ON:
					case DeviceCommand.CMD_PS_OFF:
					case DeviceCommand.CMD_CCD_VDD_ON:
					case DeviceCommand.CMD_CCD_VDD_OFF:
					case DeviceCommand.CMD_AD_WRITE:
					case DeviceCommand.CMD_TEST_PATTERN:
					case DeviceCommand.CMD_SET_EEPROM_VIDPID:
					case DeviceCommand.CMD_ERASE_EEPROM:

						resultLength = 0;
						break;

					// 8-bit result

					case DeviceCommand.CMD_GET_EEPROM_LENGTH:
					case DeviceCommand.CMD_GET_EEPROM_BYTE:
					case DeviceCommand.CMD_GET_GAIN:
					case DeviceCommand.CMD_GET_EXP_MODE:
					case DeviceCommand.CMD_GET_VDD_MODE:
					case DeviceCommand.CMD_GET_FLUSH_MODE:
					case DeviceCommand.CMD_GET_CLEAN_MODE:
					case DeviceCommand.CMD_GET_READOUT_SPD:
					case DeviceCommand.CMD_GET_READOUT_MODE:

						resultLength = 1;
						break;

					// 16-bit result

					case DeviceCommand.CMD_GET_OFFSET:
					case DeviceCommand.CMD_GET_NORM_READOUT_DELAY:
					case DeviceCommand.CMD_GET_ROW_COUNT_ODD:
					case DeviceCommand.CMD_GET_ROW_COUNT_EVEN:
					case DeviceCommand.CMD_GET_TEMP:
					case DeviceCommand.CMD_AD_READ:
					case DeviceCommand.CMD_GET_DEBUG_VALUE:

						resultLength = 2;
						break;

					// 32-bit result

					case DeviceCommand.CMD_GET_VERSION:
					case DeviceCommand.CMD_GET_STATUS:
					case DeviceCommand.CMD_GET_TIMESTAMP:
					case DeviceCommand.CMD_GET_EXP_TIME:
					case DeviceCommand.CMD_GET_EXP_TIMER_COUNT:
					case DeviceCommand.CMD_GET_EEPROM_VIDPID:

						resultLength = 4;
						break;

					default:
						// Not found!
						throw new SyleNexException(SyleNexError.Internal, "Unsupported device command.");
				}

				// Leave result empty if no result data
				uint result = 0;

				// Get byte/short/int result if any
				switch (resultLength)
				{
					case 0:
						break;
					case 1:
						result = GetByteResult(response);
						break;
					case 2:
						result = GetShortResult(response);
						break;
					case 4:
						result = GetIntResult(response);
						break;
					default:
						throw new SyleNexException(SyleNexError.Internal, "Unsupported result length.");
				}

				// Return result
				return result;

				#endregion
			}
		}

		protected byte[] ReadBytes(DevicePipeId pipe, int maxBytes) { return base.ReadBytes((int)pipe, maxBytes); }

		/// <summary>
		/// The buffer comes from the base class. Its size is bounded by maxBytes.
		/// </summary>
		protected IntPtr ReadBuffer(DevicePipeId pipe, int maxBytes) { return base.ReadBuffer((int)pipe, maxBytes); }

		/// <summary>
		/// Fills caller-owned memory at buffer with up to maxBytes from the given pipe.
		/// </summary>
		protected void ReadBuffer(DevicePipeId pipe, IntPtr buffer, uint maxBytes) { base.ReadBuffer((int)pipe, buffer, maxBytes); }

		/// <summary>
		/// The result byte follows the three header bytes (length, command-id, response code).
		/// </summary>
		protected uint GetByteResult(byte[] buf)
		{
			return buf[3];
		}

		/// <summary>
		/// Skips the three header bytes, then reads a little-endian 16-bit value. For example,
		/// bytes 05 id 06 34 12 give 0x1234.
		/// </summary>
		protected uint GetShortResult(byte[] buf)
		{
			MemoryStream ms = new MemoryStream(buf, false);
			BinaryReader br = new BinaryReader(ms);
			br.ReadByte();
			br.ReadByte();
			br.ReadByte();
			return br.ReadUInt16();
		}

		/// <summary>
		/// Skips the three header bytes, then reads a little-endian 32-bit value from offset 3.
		/// </summary>
		protected uint GetIntResult(byte[] buf)
		{
			MemoryStream ms = new MemoryStream(buf, false);
			BinaryReader br = new BinaryReader(ms);
			br.ReadByte();
			br.ReadByte();
			br.ReadByte();
			return br.ReadUInt32();
		}

		// Wait for device exposure and readout complete event within specified timeout
		protected void WaitForImage(bool abort, uint timeoutMillis)
		{
			// Check for exposing
			if (exposing)
			{
				// Abort the exposure?
				if (abort)
					AbortExposure();

				// Wait for exposing to finish
				DateTime endTime = DateTime.Now.AddMilliseconds(timeoutMillis);
				// Polls every 100 ms until GetImage's finally clears exposing or the deadline
				// passes.
				while (exposing && (DateTime.Now < endTime))
				{
					Thread.Sleep(100);
				}
			}
		}

		#endregion DefaultMethods

		#endregion SyleNex.Protected Methods

		#region SyleNex.Protected Constants, Fields, and Enums

		// Supported Imager Family/Model/Firmware and pipe sizes
		protected const byte IMAGER_FAMILY = 0x0A;
		protected const byte IMAGER_MODEL = 0x01;
		protected const byte FIRMWARE_VERSION_MIN = 0x01;
		protected const byte FIRMWARE_VERSION_MAX = 0x01;

		// Default command/response/image timeouts (in milliseconds)
		protected const int TIMEOUT_FULL_REQUEST = 1000;
		protected const int TIMEOUT_FULL_RESPONSE = 1000;
		protected const int TIMEOUT_FULL_IMAGE = 6000;
		protected const int TIMEOUT_HIGH_REQUEST = 1000;
		protected const int TIMEOUT_HIGH_RESPONSE = 1000;
		protected const int TIMEOUT_HIGH_IMAGE = 4000;
		/// <summary>
		/// Also the threshold in ms above which exposures poll for abort.
		/// </summary>
		protected const int TIME_MIN_ABORTABLE = 2000;	// 2 seconds is most time to abort exposure
		protected const int TIME_START_READ = 4000;		// 4 seconds is amount of time from end of exposure to start of read

		private MemBitmap evenMemory;			// Image data (even line buffer)
		private MemBitmap oddMemory;			// Image data (odd line buffer)

		// Raw and image geometry
		public int RawHeight;
		/// <summary>
		/// Defaults for the real sensor. GetImage widens RawWidth to the padded transfer width and
		/// reads these fields on every call.
		/// </summary>
		public int RawWidth = 537;
		public int RawHeightEven = 253;
		public int RawHeightOdd = 252;
		public int RawBpp = 2;
		public int ImgWidth = 508;
		public int ImgHeight = 489;
		public int ImgOffsetX = 23;
		public int ImgOffsetY = 15;

		/// <summary>
		/// -1 means not yet read from the device.
		/// </summary>
		protected int eepromLength = -1;		// Cache device's EEPROM content length, since it doesn't change

		protected bool simulationMode;			// Is device simulated in software
		protected bool testPatternMode;			// Should device read test pattern instead of undo cosmetics?
		
		protected byte imagerFamily;			// Camera family 
		protected byte imagerModel;				// Camera model
		protected byte firmwareVersion;			// Camera firmware version
		protected byte firmwareRevision;		// Camera firmware revision
		protected EvralixBusSpeeds busSpeed;		// Camera USB bus-speed

		// Values with defaults
		protected bool fwDebug;
		protected uint timeoutRequest;
		protected uint timeoutResponse;
		protected uint timeoutImage;

		protected bool wasRemoved;				// Has device been removed?
		protected bool wasNotified;				// Was device removed notification successful?

		protected bool exposing;				// Are we exposing, readout out, cleaning, or flushing?
		protected bool abortable;				// Can exposure be aborted (long exposures only)
		protected bool abortRequested;

		/// <summary>
		/// Wraps at 255 and is compared with byte 1 of each response.
		/// </summary>
		protected byte commandId;				// 8-bit command-id that increments per command
		protected bool calculateRate;			// Flag to calculate average framerate

		protected long rateTotalTime;			// Total ticks of all exposures since last reset
		protected long rateExposures;			// Total count of all exposures since last reset

		/// <summary>
		/// These values are the pipe indexes passed to the base class and to SetTransferTimeout.
		/// </summary>
		protected enum DevicePipeId : int
		{
			Request = 0,
			Response = 1,
			Image = 2
		}

		#endregion SyleNex.Protected Constants, Fields, and Enums

		#region SyleNex.Private Constants, Fields, and Enums

		// Device commands
		protected enum DeviceCommand : int
		{
			CMD_PING					= 0,
			CMD_RESET					= 1,
			CMD_ABORT					= 2,
			CMD_TRIGGER					= 3,
			CMD_CLEAR_TS				= 4,

			CMD_GET_VERSION				= 20,
			CMD_GET_STATUS				= 21,
			CMD_GET_TIMESTAMP			= 22,

			CMD_GET_EEPROM_LENGTH		= 30,
			CMD_GET_EEPROM_BYTE			= 31,
			CMD_SET_EEPROM_BYTE			= 32,

			CMD_GET_GAIN				= 50,
			CMD_SET_GAIN				= 51,

			CMD_GET_OFFSET				= 52,
			CMD_SET_OFFSET				= 53,

			CMD_GET_EXP_TIME			= 54,
			CMD_SET_EXP_TIME			= 55,

			CMD_GET_EXP_MODE			= 56,
			CMD_SET_EXP_MODE			= 57,

			CMD_GET_VDD_MODE			= 58,
			CMD_SET_VDD_MODE			= 59,

			CMD_GET_FLUSH_MODE			= 60,
			CMD_SET_FLUSH_MODE			= 61,

			CMD_GET_CLEAN_MODE			= 62,
			CMD_SET_CLEAN_MODE			= 63,

			CMD_GET_READOUT_SPD			= 64,
			CMD_SET_READOUT_SPD			= 65,

			CMD_GET_READOUT_MODE		= 66,
			CMD_SET_READOUT_MODE		= 67,

			CMD_GET_NORM_READOUT_DELAY	= 68,
			CMD_SET_NORM_READOUT_DELAY	= 69,

			CMD_GET_ROW_COUNT_ODD		= 70,
			CMD_SET_ROW_COUNT_ODD		= 71,

			CMD_GET_ROW_COUNT_EVEN		= 72,
			CMD_SET_ROW_COUNT_EVEN		= 73,

			CMD_GET_TEMP				= 74,
			CMD_GET_EXP_TIMER_COUNT		= 75,

			CMD_PS_ON					= 100,
			CMD_PS_OFF					= 101,
			CMD_CCD_VDD_ON				= 102,
			CMD_CCD_VDD_OFF				= 103,

			CMD_AD_READ					= 104,
			CMD_AD_WRITE				= 105,

			CMD_TEST_PATTERN			= 106,

			CMD_GET_DEBUG_VALUE			= 107,

			CMD_GET_EEPROM_VIDPID		= 108,
			CMD_SET_EEPROM_VIDPID		= 109,
			CMD_ERASE_EEPROM			= 110,
		}

		// Device response codes
		protected enum DeviceResponse : int
		{
			CMD_ACK = 6,
			CMD_NAK = 21
		}

		#endregion SyleNex.Private Constants, Fields, and Enums
	}
}
