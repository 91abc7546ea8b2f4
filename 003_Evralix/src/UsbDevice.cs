/*
 * Talks to a USB driver through device I/O control requests on a device opened by its symbolic
 * name. Each public method picks a DriverCommand and hands it to a protected helper. The helper
 * copies int arguments into unmanaged memory, builds a control code, calls DeviceIo and frees that
 * memory in a finally block. Replies to string and setting requests begin with a 32-bit
 * DriverError status, which is checked before the payload is read. Reads return a new managed
 * array, return unmanaged memory the caller must free, or fill a buffer the caller owns.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Evralix
{
	// ########################################################################
	// Exported class
	// ########################################################################
	public class UsbDevice : Win32.Device
	{
		public UsbDevice (string symbolicName) : base (symbolicName)
		{
		}

		// ############################
		// Driver IO control functions
		// ############################

		// Pings driver and throws if it answers with unexpected output
		public void CheckDriver ()
		{ Ping ((int) DriverCommand.DriverReady); }

		// Returns name of the driver
		public string GetDriverName ()
		{ return RequestString ((int) DriverCommand.DriverInfo, (int) DriverString.Name, 255); }

		// Returns date that .sys file compiled
		public string GetDriverDate ()
		{ return RequestString ((int) DriverCommand.DriverInfo, (int) DriverString.Date, 255); }

		// Returns time that .sys file compiled
		public string GetDriverTime ()
		{ return RequestString ((int) DriverCommand.DriverInfo, (int) DriverString.Time, 255); }

		/// <summary>
		/// Returns the driver description string, selected by option Desc.
		/// </summary>
		public string GetDriverDesc ()
		{ return RequestString ((int) DriverCommand.DriverInfo, (int) DriverString.Desc, 255); }

		// Gets maximum read/write packet sizes for bulk pipes
		public uint[] GetMaxPacketSizes ()
		{
			// Each of pipes 0 to 2 gets its own request. Passing doset false makes it a query, so
			// the value 0 sent as setval is not used as a new setting.
			uint[] sizes = new uint[3];
			for (int pipe = 0; pipe < 3; ++pipe)
				GetSetDriverSetting ((int) DriverSetting.PipeMaxPacketSize, pipe, out sizes[pipe], false, 0);
			return sizes;
		}

		// Gets maximum read/write buffer sizes for bulk pipes
		public uint[] GetMaxTransferSizes ()
		{
			uint[] sizes = new uint[3];
			for (int pipe = 0; pipe < 3; ++pipe)
				GetSetDriverSetting ((int) DriverSetting.PipeMaxTransferSize, pipe, out sizes[pipe], false, 0);
			return sizes;
		}

		// Gets current timeouts for all bulk pipes
		public uint[] GetTransferTimeouts ()
		{
			uint[] timeouts = new uint[3];
			for (int pipe = 0; pipe < 3; ++pipe)
				GetSetDriverSetting ((int) DriverSetting.PipeTransferTimeout, pipe, out timeouts[pipe], false, 0);
			return timeouts;
		}

		// Sets timeout in milliseconds for single bulk pipe
		public void SetTransferTimeout (int pipe, uint timeout)
		{
			// The out parameter must be supplied, but the value the driver echoes back is
			// discarded here.
			uint getval;
			GetSetDriverSetting ((int) DriverSetting.PipeTransferTimeout, pipe, out getval, true, timeout);
		}

		// Reads variable length chunk of bytes from source pipe
		public byte[] ReadBytes (int source, int maxBytes)
		{ return ReadBytes ((int) DriverCommand.PipeBulkRead, new int [] {source}, maxBytes); }
		// Reads variable length chunk of data with IntPtr that must be freed
		public IntPtr ReadBuffer (int source, int maxBytes)
		{ return ReadBuffer ((int) DriverCommand.PipeBulkRead, new int [] {source}, maxBytes); }
		// Reads fixed length chunk of data into supplied IntPtr
		public void ReadBuffer (int source, IntPtr buffer, uint maxBytes)
		{ ReadBuffer ((int) DriverCommand.PipeBulkRead, new int[] {source}, buffer, maxBytes); }

		// Writes buffer out to the device
		public void Write (byte[] buffer)
		{ Write ((int) DriverCommand.PipeBulkWrite, buffer); }

		// Function turns driver command into control code and sends it to device
		protected void Ping (int function)
		{
			// Ping sends no input and no output buffer, so a valid reply reports zero bytes
			// returned; any other count throws.
			uint code = ControlCode (0x00000022, (uint) function, 0x3, 0);
			uint gotLength;
			DeviceIo (code, IntPtr.Zero, 0, IntPtr.Zero, 0, out gotLength);
			if (gotLength != 0)
				throw new Exception ("Unexpected output buffer size.");
		}

		// Asks driver for important hardware info
		protected string RequestString (int function, int option, int maxLength)
		{
			IntPtr inPtr = IntPtr.Zero;
			IntPtr outPtr = IntPtr.Zero;
			string str;
			try
			{
				// The single option chooses which string the driver fills in. The maxLength bytes
				// of output (255 from the public callers) must hold an 8-byte header plus the
				// characters.
				int[] options = new int[1] {option};
				inPtr = MakeMemory (options);
				uint inSize = SizeMemory (options);
				outPtr = MakeMemory (maxLength);
				uint outSize = (uint) maxLength;
				uint code = ControlCode ((uint) function, 0);
				uint gotLength;
				DeviceIo (code, inPtr, inSize, outPtr, outSize, out gotLength);
				// Passing throwOnError true means a driver error or a too-short reply propagates
				// to the caller instead of becoming an empty string.
				str = GetStringFromBuffer (outPtr, gotLength, true);
			}
			finally
			{
				if (inPtr != IntPtr.Zero)
					FreeMemory (inPtr);
				if (outPtr != IntPtr.Zero)
					FreeMemory (outPtr);
			}
			return str;
		}

		// Gets one or more setting from driver and optionally sets others
		protected void GetSetDriverSetting (int setting, int parameter, out uint getval, bool doset, uint setval)
		{
			IntPtr inPtr = IntPtr.Zero;
			IntPtr outPtr = IntPtr.Zero;
			try
			{
				// The input is four ints: setting id, pipe index, set flag (1 or 0) and new value.
				// The reply is two ints, a status and a value, so outSize is 8 bytes.
				int[] inBuffer = new int[4];
				int[] outBuffer = new int[2];
				inBuffer[0] = setting;
				inBuffer[1] = parameter;
				inBuffer[2] = doset ? 1 : 0;
				inBuffer[3] = (int) setval;
				inPtr = MakeMemory (inBuffer);
				uint inSize = SizeMemory (inBuffer);
				outPtr = MakeMemory (outBuffer);
				uint outSize = SizeMemory (outBuffer);
				uint code = ControlCode ((uint) DriverCommand.DriverSetting, 0);
				uint gotLength;
				DeviceIo (code, inPtr, inSize, outPtr, outSize, out gotLength);
				// A reply shorter than the full 8 bytes throws before the status is parsed.
				if (gotLength != outSize)
					throw new Exception ("Unexpected result length");
				getval = GetUIntFromBuffer (outPtr, gotLength, true);
			}
			finally
			{
				if (inPtr != IntPtr.Zero)
					FreeMemory (inPtr);
				if (outPtr != IntPtr.Zero)
					FreeMemory (outPtr);
			}
		}

		// Write generic data to device
		protected void Write (int function, byte[] data)
		{
			IntPtr dataPtr = IntPtr.Zero;
			try
			{
				dataPtr = MakeMemory (data);
				uint outSize = SizeMemory (data);
				// The data is passed in the output slot with no input buffer. Success requires the
				// driver to report every byte as written; for example, a 512-byte array needs
				// gotLength 512.
				uint code = ControlCode ((uint) function, 1);
				uint gotLength;
				DeviceIo (code, IntPtr.Zero, 0, dataPtr, outSize, out gotLength);
				if (gotLength != outSize)
					throw new Exception ("Partial buffer written to device.");
			}
			finally
			{
				if (dataPtr != IntPtr.Zero)
					FreeMemory (dataPtr);
			}
		}

		// Reads a chunk of data from device
		protected byte[] ReadBytes (int function, int[] parameters, int maxBytes)
		{
			IntPtr inPtr = IntPtr.Zero;
			IntPtr outPtr = IntPtr.Zero;
			try
			{
				inPtr = MakeMemory (parameters);
				uint inSize = SizeMemory (parameters);
				outPtr = MakeMemory (maxBytes);
				uint outSize = (uint) maxBytes;
				uint code = ControlCode ((uint) function, 2);
				uint gotLength;
				DeviceIo (code, inPtr, inSize, outPtr, outSize, out gotLength);
				// The array is sized to the bytes actually returned, so a short read gives a
				// shorter array and a zero-length read gives an empty one.
				byte[] buffer = new byte[gotLength];
				Marshal.Copy (outPtr, buffer, 0, (int) gotLength);
				return buffer;
			}
			finally
			{
				if (inPtr != IntPtr.Zero)
					FreeMemory (inPtr);
				if (outPtr != IntPtr.Zero)
					FreeMemory (outPtr);
			}
		}

		// Reads a chunk of data from device into properly sized buffer
		protected IntPtr ReadBuffer (int function, int[] parameters, int maxBytes)
		{
			IntPtr inPtr = IntPtr.Zero;
			IntPtr outPtr = IntPtr.Zero;
			try
			{
				inPtr = MakeMemory (parameters);
				uint inSize = SizeMemory (parameters);
				outPtr = MakeMemory (maxBytes);
				uint outSize = (uint) maxBytes;
				uint code = ControlCode ((uint) function, 2);
				uint gotLength;
				DeviceIo (code, inPtr, inSize, outPtr, outSize, out gotLength);
				// Unlike ReadBytes, a short read is an error here. On success the caller owns
				// outPtr and must free it. On any failure the catch block frees it before
				// rethrowing.
				if (gotLength != outSize)
					throw new Exception (string.Format ("Buffer read was too short.  Expected {0} and got {1}.", outSize, gotLength));
				return outPtr;
			}
			catch (Exception ex)
			{
				if (outPtr != IntPtr.Zero) FreeMemory (outPtr);
				throw ex;
			}
			finally
			{
				if (inPtr != IntPtr.Zero)
					FreeMemory (inPtr);
			}
		}

		// Reads a chunk of data from device into provided buffer
		protected void ReadBuffer (int function, int[] parameters, IntPtr buffer, uint maxSize)
		{
			IntPtr inPtr = IntPtr.Zero;
			try
			{
				inPtr = MakeMemory (parameters);
				uint inSize = SizeMemory (parameters);
				uint code = ControlCode ((uint) function, 2);
				uint gotLength;
				// The caller's buffer is written directly and is never freed here, so maxSize must
				// not exceed its allocation. Only the parameter memory is released.
				DeviceIo (code, inPtr, inSize, buffer, maxSize, out gotLength);
				if (gotLength != maxSize)
					throw new Exception (string.Format ("Buffer read was too short.  Expected {0} and got {1}.", maxSize, gotLength));
			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				if (inPtr != IntPtr.Zero)
					FreeMemory (inPtr);
			}
		}

		// Gets a string from an IntPtr
		protected string GetStringFromBuffer (IntPtr buffer, uint length, bool throwOnError)
		{
			try
			{
				// The reply must hold at least the 4-byte status. A string follows as a 4-byte
				// length and then one byte per character. For example, status 0, length 3 and the
				// bytes 'a' 'b' 'c' give "abc". If the length exceeds the remaining bytes,
				// ReadByte throws, and throwOnError decides the outcome.
				if (length < Marshal.SizeOf (typeof (uint)))
					throw new Exception ("Zero length buffer.");
				byte[] bytes = new byte[length];
				Marshal.Copy (buffer, bytes, 0, (int) length);
				MemoryStream ns = new MemoryStream (bytes, false);
				BinaryReader br = new BinaryReader (ns);
				DriverError err = (DriverError) br.ReadUInt32 ();
				if (err != DriverError.None)
					throw new Exception ("Driver error " + err.ToString ());
				uint strlen = br.ReadUInt32 ();
				if (strlen == 0)
					return "";
				string str = "";
				for (int i = 0; i < strlen; ++i)
					str += (char) br.ReadByte ();
				return str;
			}
			catch (Exception ex)
			{
				// With throwOnError false, any failure, a driver error included, yields an empty
				// string.
				if (throwOnError)
					throw ex;
			}
			return "";
		}

		// Gets a uint from an IntPtr
		protected uint GetUIntFromBuffer (IntPtr buffer, uint length, bool throwOnError)
		{
			try
			{
				// Eight bytes are needed, the status and then the value; any extra bytes are
				// ignored.
				if (length < Marshal.SizeOf (typeof (uint)) * 2)
					throw new Exception ("Buffer too small.");
				byte[] bytes = new byte[length];
				Marshal.Copy (buffer, bytes, 0, (int) length);
				MemoryStream ns = new MemoryStream (bytes, false);
				BinaryReader br = new BinaryReader (ns);
				DriverError err = (DriverError) br.ReadUInt32 ();
				if (err != DriverError.None)
					throw new Exception ("Driver error " + err.ToString ());
				return br.ReadUInt32 ();
			}
			catch (Exception ex)
			{
				// With throwOnError false, a failure returns 0, which looks the same as a genuine
				// zero setting.
				if (throwOnError)
					throw ex;
			}
			return 0;
		}



		// Driver specific fields
		protected enum DriverCommand
		{
			/// <summary>
			/// These values are passed to ControlCode as function numbers. DriverReady,
			/// DriverSetting, DriverInfo, PipeBulkRead and PipeBulkWrite are used in this class.
			/// </summary>
			DriverReady = 0x800,
			DriverSetting = 0x801,
			DriverInfo = 0x802,
			DeviceReady = 0x810,
			DeviceNotify = 0x811,
			DeviceInfo = 0x812,
			PipeBulkRead = 0x820,
			PipeBulkWrite = 0x821,
			EventGet = 0x850,
			EventFlush = 0x851,
			EventNotify = 0x852,
			EventInfo = 0x853,
		}
		protected enum DriverSetting
		{
			/// <summary>
			/// The setting id is sent as the first int of a GetSetDriverSetting request.
			/// </summary>
			PipeMaxPacketSize = 0,
			PipeMaxTransferSize = 1,
			PipeTransferTimeout = 2
		}
		protected enum DriverString
		{
			/// <summary>
			/// The string id is sent as the only int of a DriverInfo request.
			/// </summary>
			Name = 0,
			Date = 1,
			Time = 2,
			Desc = 3
		}
		protected enum DriverError
		{
			/// <summary>
			/// This status is read from the first uint of string and setting replies. Members
			/// without explicit values count up from the previous one, so BadHandle is 101 and
			/// NoEvents is 904. A code not listed here prints as its number in the error message.
			/// </summary>
			None = 0,
			BadParameter = 100,
			BadHandle,
			BadMemoryType,
			LengthZero,
			BuffersZero,
			BufferTooSmall,
			NullPointer,
			InsufficientResources = 200,
			OutOfMemory,
			OutOfResources,
			OutOfBandwidth,
			NoChannel,
			FreeFailed,
			NotInitialized = 300,
			NotAllocated,
			InternalError = 900,
			InvalidOperation,
			Cancelled,
			IrpPending,
			NoEvents,
		}
	}
}
