/*
 * Serializes byte, ushort and uint values into one contiguous byte array in the chosen byte order.
 */
using System;
using System.IO;

namespace Evralix
{
	public static class BufferUtil
	{
		// Packs byte, ushort and uint values one after another, little-endian unless bigEndian is set
		public static byte[] BuildBuffer(bool bigEndian, params object[] values)
		{
			MemoryStream ms = new MemoryStream();
			foreach (object value in values)
			{
				byte[] bytes;
				switch (value)
				{
					case byte b:
						bytes = new byte[] { b };
						break;
					case ushort s:
						bytes = BitConverter.GetBytes(s);
						break;
					case uint u:
						bytes = BitConverter.GetBytes(u);
						break;
					default:
						throw new ArgumentException("Unsupported buffer value type " + value.GetType());
				}
				// BitConverter gives host order, so bytes are reversed exactly when the wanted
				// order differs. For example, ushort 0x1234 comes out as 34 12 on a little-endian
				// host and is reversed to 12 34 for bigEndian.
				if (bigEndian == BitConverter.IsLittleEndian)
					Array.Reverse(bytes);
				ms.Write(bytes, 0, bytes.Length);
			}
			return ms.ToArray();
		}
	}
}
