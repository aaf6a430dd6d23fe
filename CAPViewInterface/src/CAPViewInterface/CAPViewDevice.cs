using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using System.Xml;
using UsbEject;

namespace CAPViewInterface
{
	/// <summary>Defines a handle to a CAP-View device.</summary>
	public class CAPViewDevice
	{
		internal int CreationTime = Environment.TickCount;
		internal int LastScan     = Environment.TickCount;

		public string	LogicalDrive; //Current logical drive.
		public string	PNPDeviceID; //The USB device ID.
		internal bool	LogicalReady; //Indicates that the device is ready.
		internal bool	Stalled;
		public int		SendTimeout; //The number of milliseconds to attempt a message send.
		                             //By default, no retry.

		internal CAPViewDevice(string _PNPDeviceID)
		{
			PNPDeviceID = _PNPDeviceID;
		}
		/// <summary>
		/// Returns the USBSTOR id part of a device path, or an empty string when no known head is
		/// found or nothing follows it.
		/// </summary>
		public static string PNPDeviceIDFromPath(string Path)
		{	//USBSTOR\DISK&VEN_K&A&PROD_CAP-VIEW&REV_0316$&_&0
			string PathHead = @"usbstor#disk&ven_k&a&prod_cap-view&rev_0316";
			int Start = Path.IndexOf(PathHead);
			if(Start < 0)
			{
				// Matching is case-sensitive, so this fallback only finds paths written in the
				// same case as the head.
				PathHead = @"usbstor#" + USBInterface.GetExpectedPNPString();
				Start = Path.IndexOf(PathHead);
				if(Start < 0)
				{
					return "";
				}
			}
			int iParam = Start + PathHead.Length;
			if(iParam+1 >= Path.Length)
			{
				return "";
			}
			// The search starts one character past the head so the '#' that ends the head is
			// skipped; the result keeps everything up to and including the next '#'.
			int iSecondSlash = Path.Substring(iParam+1).IndexOf('#') + 1;
			if(iSecondSlash < 1)
			{
				return "";
			}
			// With head length 43 and the next '#' found 20 characters after iParam+1, the result
			// is 63 characters taken from Start.
			return Path.Substring(Start, PathHead.Length + iSecondSlash);
		}

		/// <summary>Gets the last known logical disk for the hardware device. Call Refresh to issue an active request.</summary>
		public void RefreshDrive()
		{
			// Any lookup failure leaves LogicalDrive at its previous value.
			try
			{
				LogicalDrive = USBInterface.GetDrive(PNPDeviceID);
			}
			catch(Exception)
			{
			}
		}

		/// <summary>Returns the XML representation of this device's information.</summary>
		/// <param name="Doc">The XML document that will receive the serialized data for the device.</param>
		/// <returns>Returns the document element that represents the device.</returns>
		public XmlElement ToXml(XmlDocument Doc)
		{
			XmlElement Element = Doc.CreateElement(@"CAPView-Device");

			Element.Attributes.Append(CIUtility.CreateAttribute(Doc, @"LogicalDrive", LogicalDrive));
			Element.Attributes.Append(CIUtility.CreateAttribute(Doc, @"PNPDeviceID", PNPDeviceID));
			Element.Attributes.Append(CIUtility.CreateAttribute(Doc, @"LogicalReady", (LogicalReady ? @"true" : @"false")));
			Element.Attributes.Append(CIUtility.CreateAttribute(Doc, @"Creation-Tick", CreationTime.ToString()));
			Element.Attributes.Append(CIUtility.CreateAttribute(Doc, @"Tick-Now", Environment.TickCount.ToString()));

			return Element;
		}

		/// <summary>Indicates whether the device is available and ready.</summary>
		public bool IsReady
		{
			get { return LogicalReady; }
		}

		/// <summary>
		/// <para>Physically removes the device from the system.</para>
		/// </summary>
		/// <param name="AllowUI">True iff the user interface may be displayed prior to the eject.</param>
		public void Eject(bool AllowUI)
		{
			// A negative handle means no present disk interface matched the stored id.
			int InstanceHandle = GetInstanceHandleForEject(PNPDeviceID);
			if(InstanceHandle < 0)
			{
				throw new Exception("Unable to locate device instance handle.");
			}

			string ErrorMessage = Eject(AllowUI, InstanceHandle);
			if(ErrorMessage != null)
			{
				throw new Exception(ErrorMessage);
			}
		}

		/// <summary>
		/// Returns a veto message when the eject was refused, null on success; other config-manager
		/// failures throw. The UI path ignores the return code.
		/// </summary>
		private static string Eject(bool allowUI, int InstanceHandle)
		{
			if(allowUI)
			{
				Native.CM_Request_Device_Eject_ToUi(InstanceHandle, IntPtr.Zero, null, 0, 0);
			}
			else
			{
				StringBuilder vetoName = new StringBuilder(1024);

				Native.PNP_VETO_TYPE vetoResult;
				int configureReturnCode = Native.CM_Request_Device_Eject(InstanceHandle, out vetoResult, vetoName, vetoName.Capacity, 0);
				if(configureReturnCode == CMException.CR_REMOVE_VETOED)
				{
					return Native.VetoToMessage(vetoResult, vetoName.ToString());
				}

				if(configureReturnCode != Native.CR_SUCCESS)
				{
					throw new CMException(configureReturnCode);
				}
			}

			return null;
		}

		/// <summary>
		/// Reads a single int registry property of a device. Only ERROR_INVALID_DATA yields
		/// defaultValue; every other failure throws.
		/// </summary>
		internal static int GetProperty(IntPtr _deviceInfoSet, Native.SP_DEVINFO_DATA devData, int property, int defaultValue)
		{
			if(devData == null)
			{
				throw new ArgumentNullException(@"devData");
			}

			int regDataType;
			int requiredSize;
			int size = Marshal.SizeOf(typeof(int));
			IntPtr buffer = Marshal.AllocHGlobal(size);

			if(!Native.SetupDiGetDeviceRegistryProperty(_deviceInfoSet, devData, property,
				out regDataType, buffer, size, out requiredSize))
			{
				// The buffer is freed before GetLastWin32Error, so the free must not change the
				// last error for this to report the right code.
				Marshal.FreeHGlobal(buffer);

				int Win32Error  = Marshal.GetLastWin32Error();
				if(Win32Error != Native.ERROR_INVALID_DATA)
				{
					throw new Win32Exception(Win32Error);
				}

				return defaultValue;
			}

			int result = (int)Marshal.PtrToStructure(buffer, typeof(int));

			Marshal.FreeHGlobal(buffer);
			return result;
		}

		/// <summary>
		/// Walks present disk interfaces, finds the one whose path contains the id, then climbs
		/// parents until one reports Removable; that node's devInst is the eject target.
		/// </summary>
		private static int GetInstanceHandleForEject(string PNPDeviceID)
		{
			Guid guid  = new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b");
			IntPtr hDevInfo = Native.SetupDiGetClassDevs(ref guid, 0, IntPtr.Zero, Native.DIGCF_PRESENT | Native.DIGCF_DEVICEINTERFACE);
			if(hDevInfo.ToInt32() == Native.INVALID_HANDLE_VALUE)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			try
			{
				for(uint i = 0; true ; i++)
				{
					Native.SP_DEVICE_INTERFACE_DATA iface = new Native.SP_DEVICE_INTERFACE_DATA();
					iface.cbSize = (uint)Marshal.SizeOf(iface);

					if(!Native.SetupDiEnumDeviceInterfaces(hDevInfo, IntPtr.Zero, ref guid, i, ref iface))
					{
						int ErrorNumber = Marshal.GetLastWin32Error();
						if(ErrorNumber == Native.ERROR_NO_MORE_ITEMS)
						{
							break;
						}
						throw new Win32Exception(ErrorNumber);
					}

					if(iface.cbSize != Marshal.SizeOf(iface))
					{
						throw new Exception(@"SetupDiEnumDeviceInterfaces returned an unexpected format.");
					}

					Native.SP_DEVINFO_DATA data = new Native.SP_DEVINFO_DATA();
					data.cbSize = Marshal.SizeOf(typeof(Native.SP_DEVINFO_DATA));
					IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(data));
					Marshal.StructureToPtr(data, buffer, false);

					uint _requiredSize = 0;
					// The first call only asks for the size; ERROR_INSUFFICIENT_BUFFER is the
					// expected result here.
					if(!Native.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref iface, IntPtr.Zero, 0, ref _requiredSize, buffer))
					{
						int ErrorNumber = Marshal.GetLastWin32Error();
						if(ErrorNumber != Native.ERROR_INSUFFICIENT_BUFFER)
						{
							Marshal.FreeHGlobal(buffer);
							throw new Win32Exception(ErrorNumber);
						}
					}

					Native.SP_DEVICE_INTERFACE_DETAIL_DATA detail = new Native.SP_DEVICE_INTERFACE_DETAIL_DATA();

					// cbSize must be the size of the fixed part of the detail struct, which
					// differs by pointer width: 8 on 64-bit, 4 plus one character on 32-bit.
					if(IntPtr.Size == 8)
					{
						// for 64 bit operating systems
						detail.cbSize = 8;
					}
					else
					{
						// for 32 bit systems
						detail.cbSize = 4 + Marshal.SystemDefaultCharSize;
					}

					// The extra 8192 bytes give headroom beyond the reported size.
					IntPtr Detailbuffer = Marshal.AllocHGlobal((Int32) _requiredSize+8192);

					Marshal.StructureToPtr(detail, Detailbuffer, false);
					uint CopiedSize = _requiredSize;
					if(!Native.SetupDiGetDeviceInterfaceDetail(hDevInfo, ref iface, Detailbuffer, _requiredSize, ref CopiedSize, buffer))
					{
						// GetLastWin32Error keeps the call's error across the frees.
						Marshal.FreeHGlobal(buffer);
						Marshal.FreeHGlobal(Detailbuffer);
						throw new Win32Exception(Marshal.GetLastWin32Error());
					}

					data   = (Native.SP_DEVINFO_DATA)Marshal.PtrToStructure(buffer, typeof(Native.SP_DEVINFO_DATA));
					Marshal.FreeHGlobal(buffer);

					detail = (Native.SP_DEVICE_INTERFACE_DETAIL_DATA)Marshal.PtrToStructure(Detailbuffer, typeof(Native.SP_DEVICE_INTERFACE_DETAIL_DATA));
					Marshal.FreeHGlobal(Detailbuffer);

					string DevicePath = detail.DevicePath;

					string StrippedPNP = CAPViewDevice.PNPDeviceIDFromPath(DevicePath);

					// Contains lets a shorter stored id match a longer path id.
					if(StrippedPNP.Contains(PNPDeviceID))
					{ //LogicalDrive is something like \\?\usb#disk&ven_capview&prod_cap-view2&rev_0315#3e1900061aa4&0#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}
						int CapabilitiesNumber;
						int Result;
						StringBuilder ParentPnpIDBuffer;

						// Each pass reopens data on the parent node; the loop ends when a
						// removable ancestor is found or the parent cannot be opened, which
						// throws.
						do
						{
							CapabilitiesNumber = GetProperty(hDevInfo, data, Native.SPDRP_CAPABILITIES, 0);
							var Capabilities = (UsbEject.DeviceCapabilities)CapabilitiesNumber;
							if((Capabilities & DeviceCapabilities.Removable) != 0)
							{
								return data.devInst;
							}
							int Parent = 0;
							Result = Native.CM_Get_Parent(ref Parent, data.devInst, 0/*Reserved*/);
							if(Result != Native.CR_SUCCESS)
							{
								throw new CMException(Result);
							}

							ParentPnpIDBuffer = new StringBuilder(1024);

							Result = Native.CM_Get_Device_ID(Parent, ParentPnpIDBuffer, ParentPnpIDBuffer.Capacity, 0/*Reserved*/);
							if(Result != Native.CR_SUCCESS)
							{
								throw new CMException(Result);
							}
							data.cbSize = Marshal.SizeOf(typeof(Native.SP_DEVINFO_DATA));
										
						} while(Native.SetupDiOpenDeviceInfo(hDevInfo, ParentPnpIDBuffer.ToString(), IntPtr.Zero, 0, data)) ; 
									
						throw new Win32Exception(Marshal.GetLastWin32Error());
					}
				}
			}
			finally
			{
				Native.SetupDiDestroyDeviceInfoList(hDevInfo);
			}
			return -1; //Error.
		}

		/// <summary>Indicates whether the given device is matched by the CAPViewDevice instance.</summary>
		/// <param name="ToPNPDeviceID">The PNP Device ID to check for match.</param>
		/// <remarks>Case is ignored in this method.</remarks>
		/// <returns>Returns true iff <paramref name="ToPNPDeviceID"/> matches this CAPViewDevice instance.</returns>
		internal bool IsDevice(string ToPNPDeviceID)
		{
			// Matches when this id contains the given one, ignoring case; ToPNPDeviceID must not
			// be null.
			if((PNPDeviceID != null) && PNPDeviceID.ToLowerInvariant().Contains(ToPNPDeviceID.ToLowerInvariant()))
			{
				return true;
			}
			return false;
		}

		/// <summary>Sends a plain-text message to the device.</summary>
		/// <param name="Message">The contents of the message.</param>
		public void SendMessage(string Message)
		{
			// With SendTimeout at zero or less, the first failure is rethrown at once; otherwise
			// retries every 150 ms until the timeout passes.
			int SendStartTick = Environment.TickCount;
			while(true)
			{
				try
				{
					if(this.IsReady)
					{
						string LogicalDriveSoftware = LogicalDrive + @"\Software";
						string CommandFilename      = LogicalDriveSoftware + @"\Command.xml";

						string DeviceMsg = "<CAPView-Message GUID=\"D28B44ED-62C2-4E79-8C84-EC54A5C46D07\">\n" + 
							Message + "</CAPView-Message>\n";

						// The wrapped message, envelope included, must stay within 508 characters.
						if(DeviceMsg.Length > 508)
						{
							throw new ArgumentException("Message exceeds maximum length: \n" + Message.Substring(0, Math.Min(Message.Length, 40)) + "...");
						}

						// Falls back to the older folder and envelope name when Software is
						// missing.
						if(!Directory.Exists(LogicalDriveSoftware))
						{
							//Attempt to use the older directory structure.
							LogicalDriveSoftware = LogicalDrive + @"\Bullard";
							CommandFilename      = LogicalDriveSoftware + @"\Command.xml";

							DeviceMsg = "<Ralvonia-Scene-Catcher-Message GUID=\"D28B44ED-62C2-4E79-8C84-EC54A5C46D07\">\n" + 
							Message + "</Ralvonia-Scene-Catcher-Message>\n";
							if(DeviceMsg.Length > 508)
							{
								throw new ArgumentException("Message exceeds maximum length: \n" + Message.Substring(0, Math.Min(Message.Length, 40)) + "...");
							}

							if(!Directory.Exists(LogicalDriveSoftware))
							{
								throw new Exception("The directory '" + LogicalDriveSoftware + "' does not exist - unable to communicate with device.");
							}
							using(StreamWriter sw = new StreamWriter(CommandFilename))
							{
								sw.Write(DeviceMsg);
							}
						}
						else
						{
							using(StreamWriter sw = new StreamWriter(CommandFilename))
							{
								sw.Write(DeviceMsg);
							}
						}
					}
					else
					{
						throw new Exception(CAPViewInterface.Languages.Errors.ErrorCannotSendUntilReady);
					}
					break; //No exception - OK!
				}
				catch(Exception ex)
				{
					if(this.SendTimeout > 0 && CIUtility.ElapsedTicks(SendStartTick) < this.SendTimeout)
					{	//Keep trying sending.
						Thread.Sleep(150);
						continue;	
					}
					// Rethrowing with "throw ex" resets the stack trace to this line.
					throw ex;
				}
			}
		}

		public USBCommandManager OpenChannel()
		{
			if(!this.IsReady)
			{
				throw new Exception("Cannot open channel until device is ready.");
			}

			// Opens the volume as a raw device path such as \\.\E: so a sector can be read
			// directly.
			return new USBCommandManager(this, "\\\\.\\" + LogicalDrive);
		}
	}

	public class USBMessaging : IDisposable
	{
		CAPViewDevice Parent;
		SafeFileHandle hRawVolume;
		public bool WriteOnly = true;

		/// <summary>
		/// A failed raw open leaves the object write-only: sends still work but replies cannot be
		/// read.
		/// </summary>
		internal USBMessaging(CAPViewDevice BParent, string RawPath)
		{
			Parent = BParent;
			try
			{
				// NoBuffering requires reads aligned to the sector size, which is why reads below
				// use whole 512-byte sectors at sector offsets.
				hRawVolume = Native.CreateFile(RawPath, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open , Native.EFileAttributes.Normal | Native.EFileAttributes.NoBuffering, IntPtr.Zero);
				if(hRawVolume.IsInvalid)
				{
					Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
				}
				WriteOnly = false;
			}
			catch(Exception)
			{
				WriteOnly = true;
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			GC.SuppressFinalize(this);
			if(!WriteOnly && !hRawVolume.IsInvalid)
			{
				Native.CloseHandle(hRawVolume);
				hRawVolume.SetHandleAsInvalid();
			}
		}

		#endregion

		~USBMessaging()
		{
			if(!WriteOnly && !hRawVolume.IsInvalid)
			{
				Native.CloseHandle(hRawVolume);
				hRawVolume.SetHandleAsInvalid();
			}
		}

		public string RetrieveMessage()
		{
			if(WriteOnly)
			{
				return null;
			}
			//		H:\Ralvonia\Command.xml <--- File contents are limited to 508 characters and must be well formed XML! <- "Spins" (but doesn't exist) without a USB cable control line drive in circuit :(
			//		H:\Ralvonia\Response.xml <-- Sector 60: Command ID Data.

			if(!Parent.LogicalReady)
			{
				throw new FileNotFoundException();
			}

			int lpNewFilePointer;
			// 15360 is 30 sectors of 512 bytes.
			if(Native.SetFilePointer(hRawVolume, 15360, out lpNewFilePointer, Native.EMoveMethod.Begin) != 15360) //Sector 30
			{
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
			}

			byte[] ReadData = new byte[512];
			uint BytesRead = 0;
			if(!Native.ReadFile(hRawVolume, ReadData, 512, out BytesRead, IntPtr.Zero))
			{
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
			}

			// The reply is ASCII up to the first zero byte, or all 512 bytes if none.
			int EndLocation = 512;
			for(int I=0; I<ReadData.Length; I++)
			{
				if(ReadData[I] == 0) //End of the string.
				{
					EndLocation = I;
					break;
				}
			}

			return System.Text.Encoding.ASCII.GetString(ReadData, 0, EndLocation);
		}

		/// <summary>Gets/Sets the amount of time in milliseconds to attempt when sending a message.</summary>
		public int SendTimeout
		{
			get { return Parent.SendTimeout; }
			set { Parent.SendTimeout = value; }
		}

		/// <summary>Sends an arbitrary CAP-View message to the device.</summary>
		/// <param name="Msg"></param>
		public void SendMessage(string Msg)
		{
			Parent.SendMessage(Msg);
		}
	}

	public class USBCommandManager : USBMessaging
	{
		public delegate void WaitingHandler();
		public int NextID; //The next message identifier.
		public event WaitingHandler WaitingEvent;
		public int Timeout = 5000; //Default of 5 seconds operation timeout.

		internal USBCommandManager(CAPViewDevice BParent, string RawPath) : base(BParent, RawPath)
		{
			NextID = 1;
			// These clears consume ids 1 and 2, so the first caller command gets id 3.
			Execute(@"<clear id=""1""/>"); //The buffer may be full from a previous session - clear any messages waiting to be delivered.
			Execute(@"<clear id=""2""/>"); //The buffer may be full from a previous session - clear any messages waiting to be delivered.
		}

		/// <summary>Executes a custom command on the device.</summary>
		/// <remarks>This can be used to perform commands not currently supported by the interface class, or to
		/// perform actions on new device firmware without updating the interface library.  This command will
		/// specifically wait for the command to finish without the use of any callbacks or registered events.</remarks>
		/// <param name="Command"></param>
		public void Execute(string Command)
		{
			int CommandID = this.NextID++;
			string Message = string.Format("\t<command id=\"{0}\">\n", CommandID) + Command + "\n\t</command>\n";

			SendMessage(Message);

			// Without a reply channel there is no confirmation, so a fixed one-second pause stands
			// in for it.
			if(WriteOnly)
			{
				System.Threading.Thread.Sleep(1000);
			}
			else
			{
				WaitForSuccess(CommandID);
			}
		}

		/// <summary>
		/// Returns the whole response element; an error child throws CAPViewException.
		/// </summary>
		public XmlElement ExecuteWithResponse(string Command)
		{
			if(WriteOnly)
			{
				throw new Exception("Cannot retrieve responses from device on current Operating System.");
			}

			int CommandID = this.NextID++;
			string Message = string.Format("\t<command id=\"{0}\">\n", CommandID) + Command + "\n\t</command>\n";

			SendMessage(Message);

			XmlNode ReturnMessage = WaitForResult(CommandID);
			if(!(ReturnMessage is XmlElement))
			{
				throw new IOException(CAPViewInterface.Languages.Errors.ErrorInvalidFormatFromDevice);
			}
			XmlElement ReturnElement = ReturnMessage as XmlElement;

			if(ReturnElement.ChildNodes.Count < 1)
			{
				throw new IOException(CAPViewInterface.Languages.Errors.ErrorInvalidFormatFromDevice);
			}
			if(!(ReturnElement.ChildNodes[0] is XmlElement))
			{
				throw new IOException(CAPViewInterface.Languages.Errors.ErrorInvalidFormatFromDevice);
			}

			XmlElement ResponseElement = ReturnElement.ChildNodes[0] as XmlElement;
			if(ResponseElement.LocalName == "error")
			{
				XmlAttribute ErrAttr = ResponseElement.Attributes["message"];
				if(ErrAttr != null)
				{
					throw new CAPViewException(ErrAttr.Value);
				}

				throw new CAPViewException();

			}

			return ReturnElement;
		}

		private XmlNode WaitForResult(int id)
		{
			if(this.WriteOnly)
			{
				throw new Exception("Operating System only supports write access to the device.");
			}

			int StartTime = Environment.TickCount;

			// Parse errors, a missing id attribute and read failures are all swallowed and polling
			// continues until Timeout ms pass.
			do
			{
				try
				{
					string ResponseBuffer = RetrieveMessage();
					if(ResponseBuffer.Length == 0)
					{
						System.Threading.Thread.Sleep(25);
						
						if(this.WaitingEvent != null)
						{
							this.WaitingEvent();
						}

						continue;
					}

					XmlDocument Message = new XmlDocument();
					Message.LoadXml(ResponseBuffer);


					// Replies for other ids are ignored, so stale replies left on the sector are
					// skipped.
					XmlNodeList Responses = Message.GetElementsByTagName("CAPView-Response");
					if(Responses.Count < 1)
					{
						Responses = Message.GetElementsByTagName("Ralvonia-Scene-Catcher-Response");
					}
					foreach(XmlNode n in Responses)
					{
						int MatchingId = int.Parse(n.Attributes["id"].Value);
						if(MatchingId == id)
						{
							return n;
						}
					}

					System.Threading.Thread.Sleep(25);

					if(this.WaitingEvent != null)
					{
						this.WaitingEvent();
					}
				}
				catch(Exception)
				{
				}

			} while(CIUtility.ElapsedTicks(StartTime) < this.Timeout);


			throw new System.TimeoutException();

		}

		private void WaitForSuccess(int id)
		{
			XmlNode ReturnMessage = WaitForResult(id);
			if(!(ReturnMessage is XmlElement))
			{
				throw new IOException(CAPViewInterface.Languages.Errors.ErrorInvalidFormatFromDevice);
			}
			XmlElement ReturnElement = ReturnMessage as XmlElement;
			XmlNodeList Successes = ReturnElement.GetElementsByTagName("success");
			// A reply with neither success nor error is treated as success.
			if(Successes.Count > 0)
			{
				return;
			}

			XmlNodeList Errors = ReturnElement.GetElementsByTagName("error");
			if(Errors.Count > 0)
			{
				XmlAttribute ErrAttr = Errors[0].Attributes["message"];
				if(ErrAttr != null)
				{
					throw new CAPViewException(ErrAttr.Value);
				}

				throw new CAPViewException();
			}

		}
	}

}
