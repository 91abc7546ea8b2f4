// Stand-in for the Windows driver-access library (namespace Win32) that UsbDevice derives from.
// ControlCode and the memory helpers do their real work; Open, Close and DeviceIo reach the
// simulated driver and camera in SimulatedCamera.cs instead of a kernel driver.
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Win32
{
	public class Device
	{
		private readonly string symbolicName;
		private SimulatedCamera camera;

		public Device(string symbolicName)
		{
			this.symbolicName = symbolicName;
		}

		// Symbolic names of the attached devices, as the device interface enumeration gives them
		public static string[] GetDevicePaths()
		{
			return SimulatedCamera.Attached.Select(c => c.SymbolicName).ToArray();
		}

		public void Open()
		{
			camera = SimulatedCamera.Attached.FirstOrDefault(c => c.SymbolicName == symbolicName);
			if (camera == null)
				throw new Win32Exception(LastError.Code.ERROR_FILE_NOT_FOUND);
		}

		public void Close()
		{
			camera = null;
		}

		public void DeviceIo(uint code, IntPtr inBuffer, uint inSize, IntPtr outBuffer, uint outSize, out uint gotLength)
		{
			if (camera == null)
				throw new Win32Exception(LastError.Code.ERROR_INVALID_HANDLE);
			gotLength = camera.DeviceIo(code, inBuffer, inSize, outBuffer, outSize);
		}

		// Packs an IO control code as the Windows CTL_CODE macro does
		public static uint ControlCode(uint deviceType, uint function, uint method, uint access)
		{
			return (deviceType << 16) | (access << 14) | (function << 2) | method;
		}

		// Control code for an unknown device type (0x22) with any access
		public static uint ControlCode(uint function, uint method)
		{
			return ControlCode(0x22, function, method, 0);
		}

		public static IntPtr MakeMemory(int size)
		{
			return Marshal.AllocHGlobal(size);
		}

		public static IntPtr MakeMemory(int[] data)
		{
			IntPtr memory = MakeMemory((int)SizeMemory(data));
			Marshal.Copy(data, 0, memory, data.Length);
			return memory;
		}

		public static IntPtr MakeMemory(byte[] data)
		{
			IntPtr memory = MakeMemory(data.Length);
			Marshal.Copy(data, 0, memory, data.Length);
			return memory;
		}

		public static uint SizeMemory(int[] data)
		{
			return (uint)(data.Length * sizeof(int));
		}

		public static uint SizeMemory(byte[] data)
		{
			return (uint)data.Length;
		}

		public static void FreeMemory(IntPtr memory)
		{
			Marshal.FreeHGlobal(memory);
		}
	}

	public class LastError
	{
		public enum Code
		{
			ERROR_FILE_NOT_FOUND = 2,
			ERROR_ACCESS_DENIED = 5,
			ERROR_INVALID_HANDLE = 6,
			ERROR_SEM_TIMEOUT = 121,
		}
	}

	public class Win32Exception : Exception
	{
		public Win32Exception(LastError.Code code) : base("Win32 error " + code)
		{
			Code = code;
		}

		public LastError.Code Code { get; }
	}
}
