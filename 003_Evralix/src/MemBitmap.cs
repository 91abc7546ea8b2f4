using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Evralix
{
	// Unmanaged pixel buffer of a bitmap's size
	public class MemBitmap
	{
		private const int PROT_READ_WRITE = 3;
		private const int MAP_PRIVATE_ANONYMOUS = 0x22;
		private const long LIMIT = 0x80000000L;
		private static readonly IntPtr MAP_FAILED = (IntPtr)(-1);

		[DllImport("libc")]
		private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, long offset);

		[DllImport("libc")]
		private static extern int munmap(IntPtr addr, UIntPtr length);

		public MemBitmap(int width, int height, PixelFormat format)
		{
			// Bits 8 to 15 of a pixel format give its bits per pixel
			ImageSize = width * height * (((int)format >> 8) & 0xFF) / 8;
			// Callers hand the pixel address on as an Int32 (the COM contract), so the pixels
			// are mapped below 2 GB, where it fits even in a 64-bit process.
			long step = (ImageSize & ~0xFFFFL) + 0x10000L;
			for (long hint = 0x10000000L; hint + step <= LIMIT; hint += step)
			{
				IntPtr pixels = mmap((IntPtr)hint, (UIntPtr)(ulong)ImageSize, PROT_READ_WRITE, MAP_PRIVATE_ANONYMOUS, -1, 0);
				if (pixels == MAP_FAILED)
					continue;
				if ((long)pixels + ImageSize <= LIMIT)
				{
					Pixels = pixels;
					return;
				}
				munmap(pixels, (UIntPtr)(ulong)ImageSize);
			}
			// Nothing is mapped, so the finalizer must not unmap
			GC.SuppressFinalize(this);
			throw new OutOfMemoryException();
		}

		~MemBitmap()
		{
			munmap(Pixels, (UIntPtr)(ulong)ImageSize);
		}

		public IntPtr Pixels { get; }

		// Size of the pixel data in bytes
		public int ImageSize { get; }
	}
}
