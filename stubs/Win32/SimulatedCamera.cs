// Stand-in for the camera's kernel driver and the USB CCD camera behind it. The driver part answers
// the IO control codes UsbDevice sends (ping, pipe settings, info strings, bulk writes and reads);
// the camera part parses each command packet as SyleNex builds it and answers from its own state.
// Which cameras are attached comes from WIN32_SIM_CAMERAS: entries "sensor,name,speed" split by ';',
// speed "full" or "high" (the default), sensor "-" for an unprogrammed EEPROM, for example
// WIN32_SIM_CAMERAS="ICX429ALL,Guider,high;ICX285AL,Imager,full".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Win32
{
	public class SimulatedCamera
	{
		public const string Variable = "WIN32_SIM_CAMERAS";

		private static List<SimulatedCamera> attached;

		public readonly string SymbolicName;
		public readonly byte BusSpeed;							// 0 full speed, 1 high speed
		public readonly byte[] Eeprom = new byte[64];
		public readonly uint[] Timeouts = { 1000, 1000, 5000 };	// Per pipe, in milliseconds
		public readonly ushort[] AdRegisters = new ushort[8];
		// Settings by their get command; each set command is the get command plus one
		public readonly Dictionary<int, uint> Settings = new Dictionary<int, uint> { { 56, 1 }, { 70, 252 }, { 72, 253 } };
		public uint VidPid = 0x12340001;
		public byte FirmwareVersion = 1;
		public double Temperature = 21.5;
		public bool PowerSupply;
		public bool CcdVdd;
		public bool Unplugged;

		private readonly Stopwatch clock = Stopwatch.StartNew();
		private byte[] response;
		private TimeSpan? imageReady;
		private bool testPattern;
		private long imagePixel;
		private ushort commandCount;

		#region Attached cameras

		public static List<SimulatedCamera> Attached
		{
			get
			{
				if (attached == null)
					Load(Environment.GetEnvironmentVariable(Variable));
				return attached;
			}
		}

		// Replaces the attached cameras with those the specification names
		public static void Load(string spec)
		{
			var cameras = new List<SimulatedCamera>();
			foreach (string entry in (spec ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
			{
				string[] part = entry.Split(',');
				cameras.Add(new SimulatedCamera(cameras.Count + 1, part[0].Trim(), part.Length > 1 ? part[1].Trim() : "",
					part.Length > 2 && part[2].Trim() == "full" ? (byte)0 : (byte)1));
			}
			attached = cameras;
		}

		private SimulatedCamera(int number, string sensor, string name, byte busSpeed)
		{
			SymbolicName = @"\\?\simusb#cam" + number;
			BusSpeed = busSpeed;
			Array.Fill(Eeprom, (byte)255);
			if (sensor != "-")
			{
				Program(0, "SIM" + number.ToString("0000"));
				Program(8, sensor);
				Program(28, name);
			}
		}

		// Writes a length byte and then the characters
		private void Program(int offset, string text)
		{
			Eeprom[offset] = (byte)text.Length;
			Encoding.ASCII.GetBytes(text).CopyTo(Eeprom, offset + 1);
		}

		#endregion

		#region Driver

		public uint DeviceIo(uint code, IntPtr inBuffer, uint inSize, IntPtr outBuffer, uint outSize)
		{
			int[] input = new int[inSize / 4];
			if (inSize > 0)
				Marshal.Copy(inBuffer, input, 0, input.Length);
			switch ((code >> 2) & 0xFFF)
			{
				case 0x800:		// Driver ready
					return 0;
				case 0x801:		// Driver setting: [setting, pipe, set flag, value] answered [error, value]
					lock (this)
					{
						if (input[1] < 0 || input[1] > 2)
							return Reply(outBuffer, outSize, 100, 0);
						if (input[0] == 2 && input[2] == 1)
							Timeouts[input[1]] = (uint)input[3];
						uint value = input[0] == 0 ? (BusSpeed == 1 ? 512u : 64u)
							: input[0] == 1 ? (BusSpeed == 1 ? 4u << 20 : 256u << 10)
							: Timeouts[input[1]];
						return Reply(outBuffer, outSize, 0, value);
					}
				case 0x802:		// Driver info string: [error, length, characters]
					string[] info = { "SimUsb", "Dec 13 2026", "12:00:00", "Simulated USB camera driver" };
					if (input[0] < 0 || input[0] >= info.Length)
						return Reply(outBuffer, outSize, 100);
					return Reply(outBuffer, outSize, 0, (uint)info[input[0]].Length, Encoding.ASCII.GetBytes(info[input[0]]));
				case 0x820:		// Bulk read: [pipe]
					return input[0] == 2 ? ReadImage(outBuffer, outSize) : ReadResponse(outBuffer, outSize);
				case 0x821:		// Bulk write of one command packet
					byte[] packet = new byte[outSize];
					Marshal.Copy(outBuffer, packet, 0, packet.Length);
					lock (this)
					{
						if (Unplugged)
							throw new Win32Exception(LastError.Code.ERROR_ACCESS_DENIED);
						response = Execute(packet);
					}
					return outSize;
				default:
					throw new Win32Exception(LastError.Code.ERROR_INVALID_HANDLE);
			}
		}

		// Writes 32-bit values and byte arrays to the output buffer, up to its size
		private static uint Reply(IntPtr outBuffer, uint outSize, params object[] values)
		{
			var stream = new MemoryStream();
			var writer = new BinaryWriter(stream);
			foreach (object value in values)
			{
				if (value is byte[] bytes)
					writer.Write(bytes);
				else
					writer.Write(Convert.ToUInt32(value));
			}
			int length = (int)Math.Min(outSize, stream.Length);
			Marshal.Copy(stream.GetBuffer(), 0, outBuffer, length);
			return (uint)length;
		}

		private uint ReadResponse(IntPtr outBuffer, uint outSize)
		{
			lock (this)
			{
				if (response == null)
					throw new Win32Exception(LastError.Code.ERROR_SEM_TIMEOUT);
				uint length = Reply(outBuffer, outSize, response);
				response = null;
				return length;
			}
		}

		// Image data comes once the exposure is over, within the image pipe's timeout
		private uint ReadImage(IntPtr outBuffer, uint outSize)
		{
			TimeSpan wait;
			lock (this)
				wait = imageReady.HasValue ? imageReady.Value - clock.Elapsed : TimeSpan.MaxValue;
			if (wait.TotalMilliseconds > Timeouts[2])
			{
				Thread.Sleep((int)Timeouts[2]);
				throw new Win32Exception(LastError.Code.ERROR_SEM_TIMEOUT);
			}
			if (wait > TimeSpan.Zero)
				Thread.Sleep(wait);
			lock (this)
			{
				if (!imageReady.HasValue)
					throw new Win32Exception(LastError.Code.ERROR_SEM_TIMEOUT);
				short[] pixels = new short[outSize / 2];
				for (int i = 0; i < pixels.Length; i++, imagePixel++)
					pixels[i] = (short)(testPattern ? imagePixel : Math.Min(65535, Settings.GetValueOrDefault(52)
						+ Settings.GetValueOrDefault(54) / 10 + (imagePixel % 256) * (Settings.GetValueOrDefault(50) + 1)));
				Marshal.Copy(pixels, 0, outBuffer, pixels.Length);
				return outSize;
			}
		}

		#endregion

		#region Camera

		// Answers [length, id, ACK, result] or [length, id, NAK]
		private byte[] Execute(byte[] packet)
		{
			commandCount++;
			int command = packet[2];
			uint setting = packet[0] == 4 ? packet[3] : packet[0] == 5 ? BitConverter.ToUInt16(packet, 3)
				: packet[0] == 7 ? BitConverter.ToUInt32(packet, 3) : 0;
			uint result = 0;
			TimeSpan now = clock.Elapsed;
			switch (command)
			{
				case 0:		// Ping
					break;
				case 1:		// Reset
				case 2:		// Abort
					imageReady = null;
					break;
				case 3:		// Trigger: the image is ready when the exposure time (100 us units) is over
				case 106:	// Test pattern: ready at once
					testPattern = command == 106;
					imagePixel = 0;
					imageReady = now + TimeSpan.FromMilliseconds(testPattern ? 0 : Settings.GetValueOrDefault(54) / 10.0);
					break;
				case 20:	// Version: family, model, firmware version, revision
					result = 0x0A | 0x01 << 8 | (uint)FirmwareVersion << 16 | 3u << 24;
					break;
				case 21:	// Status: bus speed, debug flag
					result = BusSpeed;
					break;
				case 22:
					result = (uint)clock.ElapsedMilliseconds;
					break;
				case 30:
					result = (uint)Eeprom.Length;
					break;
				case 31:
				case 32:
					if ((setting & 0xFF) >= Eeprom.Length)
						return new byte[] { 3, packet[1], 21 };
					if (command == 31)
						result = Eeprom[setting & 0xFF];
					else
						Eeprom[setting & 0xFF] = (byte)(setting >> 8);
					break;
				case 74:	// Temperature in half degrees, nine bits, shifted up by seven
					result = (uint)(((int)Math.Round(Temperature * 2) & 0x1FF) << 7);
					break;
				case 75:	// Exposure time left in 100 us units
					result = imageReady > now ? (uint)((imageReady.Value - now).TotalMilliseconds * 10) : 0;
					break;
				case >= 50 and <= 73:
					if (command % 2 == 0)
						result = Settings.GetValueOrDefault(command);
					else
						Settings[command - 1] = setting;
					break;
				case 100:
				case 101:
					PowerSupply = command == 100;
					break;
				case 102:
				case 103:
					CcdVdd = command == 102;
					break;
				case 104:
					result = AdRegisters[setting & 7];
					break;
				case 105:
					AdRegisters[(setting >> 9) & 7] = (ushort)(setting & 0x1FF);
					break;
				case 107:	// Debug value: commands taken since the camera was attached
					result = commandCount;
					break;
				case 108:
					result = VidPid;
					break;
				case 109:
					VidPid = setting;
					break;
				case 110:
					Array.Fill(Eeprom, (byte)255);
					break;
				default:
					return new byte[] { 3, packet[1], 21 };
			}
			int size = command switch
			{
				20 or 21 or 22 or 54 or 75 or 108 => 4,
				52 or 68 or 70 or 72 or 74 or 104 or 107 => 2,
				30 or 31 or 50 or 56 or 58 or 60 or 62 or 64 or 66 => 1,
				_ => 0
			};
			byte[] answer = new byte[3 + size];
			answer[0] = (byte)answer.Length;
			answer[1] = packet[1];
			answer[2] = 6;
			Array.Copy(BitConverter.GetBytes(result), 0, answer, 3, size);
			return answer;
		}

		#endregion
	}
}
