using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Evralix
{
	// Unmanaged pixel buffer of a bitmap's size
	public class MemBitmap
	{
		public MemBitmap(int width, int height, PixelFormat format)
		{
			// Bits 8 to 15 of a pixel format give its bits per pixel
			ImageSize = width * height * (((int)format >> 8) & 0xFF) / 8;
			Pixels = Marshal.AllocHGlobal(ImageSize);
		}

		~MemBitmap()
		{
			Marshal.FreeHGlobal(Pixels);
		}

		public IntPtr Pixels { get; }

		// Size of the pixel data in bytes
		public int ImageSize { get; }
	}
}
