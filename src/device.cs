/*
 * Wraps one connected device for callers, exposing its identity and report sizes as read-only
 * properties over a _DeviceInfo record. The record's Master field links the device back to its
 * owning Hid, so closing a device also removes it from that Hid's lists. Closing releases the
 * native handles, the wait registration and the unmanaged blocks the device owns. Dispose is the
 * only public way to close a device, and both Dispose paths end in the same _close call.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Windows.Forms;

namespace HidNet {
	public delegate void ReportEventHandler(object Sender, ReportEventArgs e);

	public class Device : IDisposable {
		private _DeviceInfo _info;
		private GCHandle _dlgthandle;
		private IntPtr _callback;
		private unsafe _OVERLAPPED* _ovlp;
		private unsafe sbyte* _buffer;
		private bool _readstarted;
		private bool _closed;

		internal unsafe Device(_DeviceInfo info) {
			this._info = info;
			if(info.CanRead) {
				void* wait = null;
				this._ovlp = (_OVERLAPPED*)Native.@new(sizeof(_OVERLAPPED));
				this._ovlp->hEvent = info.EventHandle;
				this._buffer = (sbyte*)Native.@new(this.InReportLength);
				CallbackDelegate callback = new CallbackDelegate(this.readcomplete);
				this._dlgthandle = GCHandle.Alloc(callback);
				this._callback = Marshal.GetFunctionPointerForDelegate(callback);
				Native.RegisterWaitForSingleObject(&wait, info.EventHandle.ToPointer(), this._callback.ToPointer(), null, 0xFFFFFFFF, 0);
				info.EventObject = (IntPtr)wait;
				this.read();
			}
		}

		private unsafe void read() {
			Native.ReadFile(this._info.DeviceHandleR.ToPointer(), this._buffer, (uint)this.InReportLength, null, this._ovlp);
			this._readstarted = true;
		}

		private unsafe void readcomplete(IntPtr context, byte timedout) {
			uint count = 0;
			this._readstarted = false;
			if(Native.GetOverlappedResult(this._info.DeviceHandleR.ToPointer(), this._ovlp, &count, 0) != 0) {
				ReportEventArgs e = new ReportEventArgs();
				e.Data = new byte[count];
				Memory.MemCpy(e.Data, (IntPtr)this._buffer, (int)count);
				this.raise_Report(this, e);
				if(!this._closed) {
					this.read();
				}
			}
		}

		public unsafe void Write(byte[] data) {
			uint count = 0;
			if(this._info.DeviceHandleW == IntPtr.Zero) {
				throw new HidException("The device has no write handle.");
			}
			void* block = Native.@new(this.OutReportLength);
			Memory.MemCpy((IntPtr)block, data, this.OutReportLength);
			int result = Native.WriteFile(this._info.DeviceHandleW.ToPointer(), block, (uint)this.OutReportLength, &count, null);
			Native.delete(block);
			if(result == 0) {
				throw new HidException("The output report could not be written.");
			}
		}

		/// <summary>
		/// Removes the device from the owning Hid first, then cancels the wait and closes the read,
		/// write and event handles. It frees the unmanaged blocks last. A handle still equal to
		/// IntPtr.Zero is skipped, so a device that was only partly opened can still be closed.
		/// A second call does nothing.
		/// </summary>
		private unsafe void _close() {
			if(this._closed) {
				return;
			}
			this._closed = true;
			this._info.Master.Unregister(this);
			if(this._info.EventObject != IntPtr.Zero) {
				Native.UnregisterWait(this._info.EventObject.ToPointer());
			}

			if(this._info.DeviceHandleR != IntPtr.Zero) {
				Native.CloseHandle(this._info.DeviceHandleR.ToPointer());
			}
			if(this._info.DeviceHandleW != IntPtr.Zero) {
				Native.CloseHandle(this._info.DeviceHandleW.ToPointer());
			}
			if(this._info.EventHandle != IntPtr.Zero) {
				Native.CloseHandle(this._info.EventHandle.ToPointer());
			}
			Native.delete(this._info.caps);
			if(this._dlgthandle.IsAllocated) {
				this._dlgthandle.Free();
			}
			if(this._info is IDisposable) {
				((IDisposable)this._info).Dispose();
			}
			Native.delete(this._ovlp);
			Native.delete(this._buffer);
		}

		public event ReportEventHandler Report;

		/// <summary>
		/// Copies the delegate to a local so that the null check and the call see the same
		/// delegate, even if a handler unsubscribes in between.
		/// </summary>
		protected void raise_Report(object value0, ReportEventArgs value1) {
			ReportEventHandler e = this.Report;
			if(e != null) {
				e(value0, value1);
			}
		}

		public uint DeviceNo {
			get {
				return _info.DeviceNo;
			}
		}

		public ushort VendorID {
			get {
				return _info.VendorID;
			}
		}

		public ushort ProductID {
			get {
				return _info.ProductID;
			}
		}

		public ushort VersionNumber {
			get {
				return _info.VersionNumber;
			}
		}

		public string ManufacturerName {
			get {
				return _info.ManufacturerName;
			}
		}

		public string DevicePath {
			get {
				return _info.DevicePath;
			}
		}

		public string ProductName {
			get {
				return _info.ProductName;
			}
		}

		public string SerialNumber {
			get {
				return _info.SerialNumber;
			}
		}

		public bool CanWrite {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				return _info.CanWrite;
			}
		}

		public bool CanRead {
			[return: MarshalAs(UnmanagedType.U1)]
			get {
				return _info.CanRead;
			}
		}

		/// <summary>
		/// Reads an unsigned 16-bit value at byte offset 4 of the caps block and casts it to short,
		/// so a value above 32767 comes back negative: 40000 becomes -25536.
		/// </summary>
		public unsafe short InReportLength {
			get {
				return (short)(*((ushort*)((IntPtr)_info.caps + 4)));
			}
		}

		/// <summary>
		/// Same read as InReportLength, but at byte offset 6, with the same sign wrap for values
		/// above 32767.
		/// </summary>
		public unsafe short OutReportLength {
			get {
				return (short)(*((ushort*)((IntPtr)_info.caps + 6)));
			}
		}

		/// <summary>
		/// Both branches call _close, so the result is the same whatever disposing is.
		/// </summary>
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
			if(disposing) {
				this._close();
			}
			else {
				this._close();
			}
		}

		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
