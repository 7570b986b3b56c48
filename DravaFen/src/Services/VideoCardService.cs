/*
 * Queries WMI for every video controller at construction and sets IsQuadro when any controller's
 * Name contains the searched text, ignoring case.
 */
using System.Management;
using System;

namespace DravaFen.Services
{
	public class VideoCardService
	{
		public VideoCardService()
		{
			using var objvide = new ManagementObjectSearcher("select * from Win32_VideoController");
			foreach (var obj in objvide.Get())
			{
				if (obj["Name"].ToString().IndexOf("quadro", StringComparison.InvariantCultureIgnoreCase) >= 0)
				{
					IsQuadro = true;
				}
			}
		}

		public bool IsQuadro { get; }
	}
}
