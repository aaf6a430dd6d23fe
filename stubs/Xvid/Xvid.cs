// Stand-in for the Xvid codec installer that ships beside the program (see README.md), built only
// off Windows. The codec itself cannot be had here, so it does only what the program's codec check
// looks for: it registers <system folder>\xvidvfw.dll as vidc.XVID and writes that file, empty.
using System;
using System.IO;
using Microsoft.Win32;

namespace XvidStandIn
{
	public static class Installer
	{
		public static int Main(string[] args)
		{
			Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Drivers32", "vidc.XVID", "xvidvfw.dll", RegistryValueKind.String);
			File.WriteAllBytes(Environment.SystemDirectory + "\\xvidvfw.dll", new byte[0]);
			return 0;
		}
	}
}
