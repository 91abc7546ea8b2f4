namespace Evralix
{
	// USB vendor and product id as the device keeps them in one 32-bit word
	public class VidPid
	{
		private readonly uint value;

		public VidPid(uint value)
		{
			this.value = value;
		}

		public uint ToUInt()
		{
			return value;
		}
	}
}
