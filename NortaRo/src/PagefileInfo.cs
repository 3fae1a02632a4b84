/*
 * Holds a page file's maximum and allocated sizes, both starting at zero.
 */
namespace NortaRo
{
	public class PagefileInfo
	{
		public ulong maxSize;
		public ulong allocatedSize;
		public PagefileInfo()
		{
			maxSize = 0uL;
			allocatedSize = 0uL;
		}
	}
}
