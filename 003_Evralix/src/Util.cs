namespace Evralix
{
	public static class Util
	{
		// Symbolic names of the attached cameras
		public static string[] GetDeviceNames()
		{
			return Win32.Device.GetDevicePaths();
		}
	}
}
