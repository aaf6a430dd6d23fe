using System;

namespace CAPViewInterface
{
	/// <summary>The settings of this build: who makes the camera and how it shows itself.</summary>
	public static class Customized
	{
		public const string ManufacturerShortName = "K&A";
		public const string Product = "CAP-View";
		/// <summary>Device code written in the camera's DeviceInfo.xml; 0 accepts every code.</summary>
		public const int ManufacturerID = 0;
		public const string USBModel = "K&A CAP-View USB Device";
		public const string AppRegKey = @"SOFTWARE\CAP-View\Management";
		public const string FAQFilename = "FAQ.html";
	}
}
