/*
 * Runs as a Windows Forms window so it receives device-change messages, sending arrivals to
 * deviceadd and removals to deviceremove. It keeps two lists in step: _devs maps a device path to
 * its _DeviceInfo, and _publdevs, exposed as Devices, maps DeviceNo to its Device. Removal raises
 * Unplug, drops the entry from both lists and disposes the Device. Reports from devices reach
 * callers through Report. Disposing the form stops the notifications and disposes every device
 * still listed.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace HidNet {
	public partial class Hid : Form {
		private readonly SortedList _devs = new SortedList();
		private readonly SortedList<int, Device> _publdevs = new SortedList<int, Device>();
		private unsafe void* _notifyhandle;
		private int _nextno;
		private int[] _vendorfilter;
		private int[] _productfilter;

		/// <summary>
		/// Lowercases the path before the lookup, so entries in _devs match only if they were
		/// stored with lowercase keys; an unknown path does nothing. Unplug fires before the
		/// entries are removed, so handlers can still find the device in Devices. When Dispose
		/// later reaches Unregister, the entries are already gone, so that call does nothing.
		/// </summary>
		private unsafe void deviceremove(char* path) {
			Device device;
			int index;
			string text = new string(path);
			text = text.ToLowerInvariant();
			index = this._devs.IndexOfKey(text);
			if(index > -1) {
				_DeviceInfo deviceinfo = (_DeviceInfo)this._devs.GetByIndex(index);
				device = this._publdevs[(int)deviceinfo.DeviceNo];
				this.raise_Unplug(device, EventArgs.Empty);
				this._publdevs.Remove((int)deviceinfo.DeviceNo);
				this._devs.Remove(text);
				if(device != null) {
					device.Dispose();
				}
			}
		}

		/// <summary>
		/// Copies the devices to an array before disposing them. Each Dispose calls Unregister,
		/// which removes that device from _publdevs, and enumerating a list while it shrinks would
		/// throw.
		/// </summary>
		private unsafe void close() {
			Native.UnregisterDeviceNotification(this._notifyhandle);
			int index;
			Device[] devicearray = new Device[this._publdevs.Count];
			this._publdevs.Values.CopyTo(devicearray, 0);
			index = 0;
			if(0 < devicearray.Length) {
				do {
					Device device = devicearray[index];
					if(device != null) {
						device.Dispose();
					}
					index += 1;
				}
				while(index < devicearray.Length);
			}
		}

		/// <summary>
		/// Passes the original sender through, so Report subscribers can still tell which device
		/// sent the data.
		/// </summary>
		private void reportfwd(object Sender, ReportEventArgs e) {
			this.raise_Report(Sender, e);
		}

		/// <summary>
		/// Message 537 with WParam 32768 leads to deviceadd, and with 32772 to deviceremove. Both
		/// act only when the int at byte offset 4 of the header equals 5, and both read the path
		/// starting at byte offset 28. base.WndProc runs for every message, handled or not.
		/// </summary>
		protected unsafe override void WndProc(ref Message m) {
			if(m.Msg == 537 && m.WParam.ToInt32() == 32768) {
				_DEV_BROADCAST_HDR* hdr = (_DEV_BROADCAST_HDR*)m.LParam.ToPointer();
				if(*((int*)((byte*)hdr + 4)) == 5) {
					deviceadd((char*)((byte*)hdr + 28));
				}
			}
			else if(m.Msg == 537 && m.WParam.ToInt32() == 32772) {
				_DEV_BROADCAST_HDR* hdr = (_DEV_BROADCAST_HDR*)m.LParam.ToPointer();
				if(*((int*)((byte*)hdr + 4)) == 5) {
					deviceremove((char*)((byte*)hdr + 28));
				}
			}
			base.WndProc(ref m);
		}

		public event ReportEventHandler Report;

		protected void raise_Report(object value0, ReportEventArgs value1) {
			ReportEventHandler e = this.Report;
			if(e != null) {
				e(value0, value1);
			}
		}

		public int[] VendorFilter {
			get {
				return this._vendorfilter;
			}
			set {
				this._vendorfilter = value;
			}
		}

		public int[] ProductFilter {
			get {
				return this._productfilter;
			}
			set {
				this._productfilter = value;
			}
		}

		public event EventHandler Plug;

		protected void raise_Plug(object value0, EventArgs value1) {
			EventHandler e = this.Plug;
			if(e != null) {
				e(value0, value1);
			}
		}

		public event EventHandler Unplug;

		protected void raise_Unplug(object value0, EventArgs value1) {
			EventHandler e = this.Unplug;
			if(e != null) {
				e(value0, value1);
			}
		}

		/// <summary>
		/// Returns the live list, so callers see plug and unplug changes as they happen.
		/// </summary>
		public SortedList<int, Device> Devices {
			get {
				return this._publdevs;
			}
		}

		/// <summary>
		/// Does nothing when the path is not in _devs, which makes repeated calls for the same
		/// device harmless.
		/// </summary>
		public void Unregister(Device dev) {
			int index = this._devs.IndexOfKey(dev.DevicePath);
			if(index > -1) {
				this._publdevs.Remove((int)dev.DeviceNo);
				this._devs.RemoveAt(index);
			}
		}

		private void disposeManaged() {
			this.close();
		}

		private void disposeUnmanaged() {
			this.close();
		}

		/// <summary>
		/// The finally block makes the base Form dispose run even if closing the devices throws.
		/// </summary>
		protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
			if(disposing) {
				try {
					this.disposeManaged();
				}
				finally {
					base.Dispose(true);
				}
			}
			else {
				try {
					this.disposeUnmanaged();
				}
				finally {
					base.Dispose(false);
				}
			}
		}
	}
}
