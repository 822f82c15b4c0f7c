/*
 * Reads the free space of a Windows logical drive through WMI, and tests whether it has dropped
 * below a given byte limit.
 */
using System.Management;

namespace LTEngine
{
	public class DiskChecker
	{
		public static ulong GetFreeBytes(string drive)
		{
			ManagementObject disk=new ManagementObject("win32_logicaldisk.deviceid=\""+drive+"\"");
			disk.Get();
			return (ulong)disk["FreeSpace"];
		}
		public static bool IsFatalLowDiskSpace(string drive, ulong limit)
		{
			return GetFreeBytes(drive)<limit;
		}
	}
}
