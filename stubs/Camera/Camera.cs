// Stand-in for the camera (see README.md). Run in the stand-in machine's directory:
//   Camera.exe plug E: [serial]   attaches the camera as drive E: and answers until it is removed
//   Camera.exe unplug E:          removes it from attached-disks.txt
// It reads the messages that the computer writes to E:\Software\Command.xml (or the older
// E:\Bullard\Command.xml), logs them to E:.log, and writes each command's reply into sector 30
// of its raw volume, the file E:.raw.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace CameraStandIn
{
	public static class Camera
	{
		const string Table = "attached-disks.txt";
		const string Model = "K&A CAP-View USB Device";
		const int ReplyOffset = 30 * 512;

		public static int Main(string[] args)
		{
			if (args.Length >= 2 && args[0] == "plug")
			{
				Plug(args[1], args.Length > 2 ? args[2] : "3E1900061AA4");
				Serve(args[1]);
				return 0;
			}
			if (args.Length == 2 && args[0] == "unplug")
			{
				Unplug(args[1]);
				return 0;
			}
			Console.Error.WriteLine("usage: Camera.exe plug E: [serial] | unplug E:");
			return 2;
		}

		public static void Plug(string drive, string serial)
		{
			Directory.CreateDirectory(drive);
			Directory.CreateDirectory(drive + @"\Software");
			using (FileStream raw = new FileStream(drive + ".raw", FileMode.Create))
				raw.SetLength(64 * 512);
			WriteTable(ReadTable().Concat(new[] { drive + "\t" + @"USBSTOR\DISK&VEN_K&A&PROD_CAP-VIEW&REV_0316\" + serial + "&0\t" + Model }));
		}

		public static void Unplug(string drive)
		{
			WriteTable(ReadTable().Where(l => !l.StartsWith(drive + "\t")));
		}

		static string[] ReadTable()
		{
			return File.Exists(Table) ? File.ReadAllLines(Table) : new string[0];
		}

		/// <summary>Replaces the table at once, so that no reader sees it half written.</summary>
		static void WriteTable(IEnumerable<string> lines)
		{
			File.WriteAllLines(Table + ".camera", lines);
			if (File.Exists(Table))
				File.Replace(Table + ".camera", Table, null);
			else
				File.Move(Table + ".camera", Table);
		}

		static bool Attached(string drive)
		{
			try
			{
				return ReadTable().Any(l => l.StartsWith(drive + "\t"));
			}
			catch (IOException)
			{
				return true;
			}
		}

		/// <summary>Answers the computer's messages until the camera's line leaves the table.</summary>
		public static void Serve(string drive)
		{
			while (Attached(drive))
			{
				Receive(drive, drive + @"\Software\Command.xml", "CAPView-Response");
				Receive(drive, drive + @"\Bullard\Command.xml", "Ralvonia-Scene-Catcher-Response");
				Thread.Sleep(50);
			}
		}

		static void Receive(string drive, string file, string replyElement)
		{
			XmlDocument message = new XmlDocument();
			string text;
			try
			{
				if (!File.Exists(file))
					return;
				text = File.ReadAllText(file);
				message.LoadXml(text);
			}
			catch (Exception ex) when (ex is IOException || ex is XmlException)
			{
				return; // Still being written: read again at the next poll.
			}
			File.Delete(file);
			File.AppendAllText(drive + ".log", text);

			foreach (XmlElement command in message.GetElementsByTagName("command"))
			{
				string error = Answer(command.ChildNodes.OfType<XmlElement>().FirstOrDefault());
				string reply = string.Format("<{0} id=\"{1}\">{2}</{0}>", replyElement, command.GetAttribute("id"),
					error == null ? "<success/>" : "<error message=\"" + SecurityElement.Escape(error) + "\"/>");
				byte[] sector = new byte[512];
				Encoding.ASCII.GetBytes(reply, 0, Math.Min(reply.Length, 511), sector, 0);
				using (FileStream raw = new FileStream(drive + ".raw", FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
				{
					raw.Seek(ReplyOffset, SeekOrigin.Begin);
					raw.Write(sector, 0, sector.Length);
				}
			}
		}

		/// <summary>Carries out one command; returns null on success, else the error message.</summary>
		static string Answer(XmlElement command)
		{
			DateTime time;
			int bias;
			switch (command == null ? "" : command.LocalName)
			{
				case "clear":
				case "hide-cdrom":
					return null;
				case "set-timezone":
					XmlElement zone = command["time-zone"];
					if (zone == null || !int.TryParse(zone.GetAttribute("bias"), out bias))
						return "Cannot read the time zone.";
					return null;
				case "set-clock":
					if (!DateTime.TryParse(command.GetAttribute("to"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time))
						return "Cannot read the time '" + command.GetAttribute("to") + "'.";
					return null;
				default:
					return "Unknown command '" + (command == null ? "" : command.LocalName) + "'.";
			}
		}
	}
}
