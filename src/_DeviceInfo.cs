/*
 * Holds one device's state, shared by a Device and the Hid that owns it: its number and path, its
 * read, write and event handles, its identity strings and a capabilities pointer that starts null.
 */
using System;

namespace HidNet {
	public class _DeviceInfo {
		public Hid Master;
		public uint DeviceNo;
		public string DevicePath;
		public IntPtr DeviceHandleR;
		public IntPtr DeviceHandleW;
		public IntPtr EventHandle;
		public IntPtr EventObject;
		public bool CanRead;
		public bool CanWrite;
		public ushort VendorID;
		public ushort ProductID;
		public ushort VersionNumber;
		public string ManufacturerName;
		public string ProductName;
		public string SerialNumber;
		public unsafe _HIDP_CAPS* caps;

		public unsafe _DeviceInfo() {
			this.caps = null;
		}
	}
}
