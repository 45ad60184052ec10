/*
 * When the form's window handle is created, the class registers for HID interface notifications on
 * that handle, walks the HID interfaces present through SetupAPI and hands each interface path to
 * deviceadd. deviceadd opens read and write handles and reads the attributes, then drops any
 * device the vendor or product filter rejects. A kept device gets its strings and capabilities
 * read and a number from _nextno. It is stored under its lowercase path in _devs and by number in
 * _publdevs before Plug is raised.
 */
using System;
using System.Windows.Forms;

namespace HidNet {
	public partial class Hid : Form {
		/// <summary>
		/// Registers for HID device-interface notifications and adds the devices present.
		/// </summary>
		protected unsafe override void OnHandleCreated(EventArgs e) {
			base.OnHandleCreated(e);
			Guid guid;
			Native.HidD_GetHidGuid(&guid);
			// The filter holds its size at offset 0, the value 5 at offset 4 and the HID GUID at
			// offset 12. Registering against this.Handle sends device-change messages to this
			// form.
			byte* filter = stackalloc byte[32];
			*((int*)filter) = 32;
			*((int*)(filter + 4)) = 5;
			*((Guid*)(filter + 12)) = guid;
			this._notifyhandle = Native.RegisterDeviceNotificationW(this.Handle.ToPointer(), filter, 0);
			void* set = Native.SetupDiGetClassDevsW(&guid, null, null, 0x12);
			byte* data = stackalloc byte[32];
			*((int*)data) = 24 + IntPtr.Size;
			for(uint index = 0; Native.SetupDiEnumDeviceInterfaces(set, null, &guid, index, data) != 0; index += 1) {
				uint size = 0;
				// This first call passes no buffer and only sets size to what the detail needs.
				// The second call fills a zeroed block of that size.
				Native.SetupDiGetDeviceInterfaceDetailW(set, data, null, 0, &size, null);
				byte* detail = (byte*)Native.@new((int)size);
				*((int*)detail) = IntPtr.Size == 8 ? 8 : 6;
				if(Native.SetupDiGetDeviceInterfaceDetailW(set, data, detail, size, null, null) != 0) {
					this.deviceadd((char*)(detail + 4));
				}
				Native.delete(detail);
			}
			Native.SetupDiDestroyDeviceInfoList(set);
		}

		/// <summary>
		/// A handle that fails stays IntPtr.Zero. A device that a set filter lacks is not added.
		/// </summary>
		private unsafe void deviceadd(char* path) {
			// The lowercase path is the key, so a path seen again returns here with no second
			// Plug.
			string text = new string(path).ToLowerInvariant();
			if(this._devs.IndexOfKey(text) > -1) {
				return;
			}
			_DeviceInfo deviceinfo = new _DeviceInfo();
			deviceinfo.DevicePath = text;
			deviceinfo.DeviceHandleR = open(path, 0x80000000, 0x40000000);
			deviceinfo.DeviceHandleW = open(path, 0x40000000, 0);
			deviceinfo.CanRead = deviceinfo.DeviceHandleR != IntPtr.Zero;
			deviceinfo.CanWrite = deviceinfo.DeviceHandleW != IntPtr.Zero;
			void* handle = (deviceinfo.CanRead ? deviceinfo.DeviceHandleR : deviceinfo.DeviceHandleW).ToPointer();
			byte* attributes = stackalloc byte[12];
			*((uint*)attributes) = 12;
			Native.HidD_GetAttributes(handle, attributes);
			deviceinfo.VendorID = *((ushort*)(attributes + 4));
			deviceinfo.ProductID = *((ushort*)(attributes + 6));
			deviceinfo.VersionNumber = *((ushort*)(attributes + 8));
			// Every filter that is set must match, so vendors {0xabcd} keeps only vendor abcd. A
			// rejected device has its open handles closed and takes no number.
			if((this._vendorfilter != null && Array.IndexOf(this._vendorfilter, (int)deviceinfo.VendorID) < 0) || (this._productfilter != null && Array.IndexOf(this._productfilter, (int)deviceinfo.ProductID) < 0)) {
				if(deviceinfo.CanRead) {
					Native.CloseHandle(deviceinfo.DeviceHandleR.ToPointer());
				}
				if(deviceinfo.CanWrite) {
					Native.CloseHandle(deviceinfo.DeviceHandleW.ToPointer());
				}
				return;
			}

			// The buffer has three 128-char slots, and each call is given 254 bytes, that is 127
			// chars.
			char* buffer = stackalloc char[384];
			Native.HidD_GetManufacturerString(handle, buffer, 254);
			Native.HidD_GetProductString(handle, buffer + 128, 254);
			Native.HidD_GetSerialNumberString(handle, buffer + 256, 254);
			deviceinfo.ManufacturerName = new string(buffer);
			deviceinfo.ProductName = new string(buffer + 128);
			deviceinfo.SerialNumber = new string(buffer + 256);
			// The block is zeroed by @new, so caps stays all zero when the preparsed data can't be
			// read.
			deviceinfo.caps = (_HIDP_CAPS*)Native.@new(sizeof(_HIDP_CAPS));
			void* preparsed = null;
			if(Native.HidD_GetPreparsedData(handle, &preparsed) != 0) {
				Native.HidP_GetCaps(preparsed, deviceinfo.caps);
				Native.HidD_FreePreparsedData(preparsed);
			}
			deviceinfo.EventHandle = (IntPtr)Native.CreateEventW(null, 0, 0, null);
			deviceinfo.DeviceNo = (uint)this._nextno;
			this._nextno += 1;
			deviceinfo.Master = this;
			this._devs.Add(text, deviceinfo);
			Device device = new Device(deviceinfo);
			device.Report += new ReportEventHandler(this.reportfwd);
			this._publdevs.Add((int)deviceinfo.DeviceNo, device);
			this.raise_Plug(device, EventArgs.Empty);
		}

		private unsafe IntPtr open(char* path, uint access, uint flags) {
			// CreateFileW returns -1 on failure. It becomes IntPtr.Zero here, which is what
			// CanRead and CanWrite test.
			IntPtr handle = (IntPtr)Native.CreateFileW(path, access, 3, null, 3, flags, null);
			if(handle == (IntPtr)(-1)) {
				return IntPtr.Zero;
			}
			return handle;
		}
	}
}
