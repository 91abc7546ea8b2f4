/*
 * Opens the first camera the enumeration returns and prints its version, bus speed, temperature,
 * EEPROM length and driver settings. It can apply gain, offset and exposure from the command line.
 * It then takes one image, prints its geometry and first eight odd-row pixels, and closes the
 * camera. With no camera attached it returns before opening anything.
 */
using System;
using System.Runtime.InteropServices;
using Evralix;

// Usage: EvralixExample [gain offset exposure] [test]
// Opens the first attached camera, sets gain, offset and exposure (100 us units), takes one image.
string[] names = Util.GetDeviceNames();
Console.WriteLine($"Cameras: {names.Length}");
if (names.Length == 0)
{
    return;
}

var camera = new SyleNex(names[0], false);
camera.Open();
Console.WriteLine($"Opened {names[0]}");
Console.WriteLine($"Version: family {camera.ImagerFamily}, model {camera.ImagerModel}, firmware {camera.FirmwareVersion}.{camera.FirmwareRevision}, debug {camera.FirmwareDebugMode}");
Console.WriteLine($"Bus speed: {camera.BusSpeed}");
Console.WriteLine($"Temperature: {camera.Temp} C");
Console.WriteLine($"EEPROM length: {camera.GetEepromLength()}");
Console.Write(camera.GetDriverSettings());

// All three numbers must be given; with fewer, the camera keeps its current values, which the next
// line prints.
if (args.Length >= 3)
{
    camera.Gain = uint.Parse(args[0]);
    camera.Offset = uint.Parse(args[1]);
    camera.ExposureTime = uint.Parse(args[2]);
}
Console.WriteLine($"Gain {camera.Gain}, offset {camera.Offset}, exposure {camera.ExposureTime}");
// This is set on every run, so without "test" the mode is turned off rather than left as it was.
camera.TestPatternMode = Array.IndexOf(args, "test") >= 0;

camera.GetImage(out IntPtr even, out IntPtr odd, out int rawWidth, out int rawHeightEven, out int rawHeightOdd, out int rawHeight,
    out int rawBpp, out int imgWidth, out int imgHeight, out int imgOffsetX, out int imgOffsetY);
Console.WriteLine($"Image{(camera.TestPatternMode ? " (test pattern)" : "")}: raw {rawWidth} x {rawHeight} ({rawHeightEven} even + {rawHeightOdd} odd rows), {rawBpp} bytes a pixel, " +
    $"image {imgWidth} x {imgHeight} at ({imgOffsetX}, {imgOffsetY})");
short[] pixels = new short[8];
Marshal.Copy(odd, pixels, 0, pixels.Length);
Console.WriteLine($"First odd-row pixels: {string.Join(" ", Array.ConvertAll(pixels, p => (ushort)p))}");
camera.Close();
