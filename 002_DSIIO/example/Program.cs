/*
 * Counts the cameras through one EvralixIO object, then opens a fresh object for each id and
 * prints its details. When the open succeeds, it takes one image with the command-line exposure,
 * gain and offset. It then prints the first eight pixels of each non-zero buffer and aborts.
 */
using System;
using System.Runtime.InteropServices;
using DSIIO;

// Usage: DSIIOExample [exposure gain offset]
// Exposure in milliseconds, gain 0-100, offset 0-1.
int exposure = args.Length > 0 ? int.Parse(args[0]) : 100;
int gain = args.Length > 1 ? int.Parse(args[1]) : 50;
int offset = args.Length > 2 ? int.Parse(args[2]) : 1;

IEvralixIO lister = new EvralixIO();
int count = lister.GetCount();
Console.WriteLine($"Cameras: {count}");
for (int id = 0; id < count; id++)
{
    IEvralixIO camera = new EvralixIO();
    bool opened = camera.Open(id, false, out int generation);
    Console.WriteLine($"Camera {id}: Open {opened}, generation {generation}, name {camera.GetDeviceName()}, temperature {camera.GetTemp()}");
    if (!opened)
    {
        continue;
    }
    bool taken = camera.TakeImage(exposure, out int buf1, out int buf2, out int rawWidth, out int imgOffsetX, out int imgOffsetY, false, gain, offset, false);
    Console.WriteLine($"  TakeImage {taken}: lpBuf1 {buf1}, lpBuf2 {buf2}, rawWidth {rawWidth}, imgOffsetX {imgOffsetX}, imgOffsetY {imgOffsetY}");
    foreach (int buf in new[] { buf1, buf2 })
    {
        if (buf != 0)
        {
            // Buffers arrive as Int32 addresses, and each is read as eight 16-bit samples. The
            // samples are printed unsigned, so values above 32767 do not show as negative.
            short[] pixels = new short[8];
            Marshal.Copy((IntPtr)buf, pixels, 0, pixels.Length);
            Console.WriteLine($"  Pixels at {buf}: {string.Join(" ", Array.ConvertAll(pixels, p => (ushort)p))}");
        }
    }
    Console.WriteLine($"  Abort {camera.Abort()}");
}
