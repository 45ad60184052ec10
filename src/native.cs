/*
 * Defines the event arguments that carry a data report's bytes, plus a callback delegate and the Win32 calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HidNet {
	/// <summary>
	/// Shaped like the callback RegisterWaitForSingleObject takes: the context it was registered
	/// with, and a byte that is nonzero when the wait timed out.
	/// </summary>
	internal delegate void CallbackDelegate(IntPtr context, byte timedout);

	public class ReportEventArgs : EventArgs {
		private byte[] _data;

		public byte[] Data {
			get {
				return _data;
			}
			// Stores the array as given, without copying, so later changes to that array show
			// through Data.
			set {
				_data = value;
			}
		}
	}

	[StructLayout(LayoutKind.Sequential, Size = 64)]
	public struct _HIDP_CAPS {
	}

	/// <summary>
	/// Matches the Win32 OVERLAPPED layout: two pointer-sized status words, a 64-bit offset split
	/// in two, then the event handle signalled on completion.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct _OVERLAPPED {
		public UIntPtr Internal, InternalHigh;
		public uint Offset, OffsetHigh;
		public IntPtr hEvent;
	}

	[StructLayout(LayoutKind.Sequential, Size = 12)]
	public struct _DEV_BROADCAST_HDR {
	}

	internal static unsafe class Native {
		// A zeroed block of unmanaged memory, which delete frees.
		internal static void* @new(int size) {
			// AllocHGlobal does not zero memory, so the loop clears every byte. deviceadd relies
			// on this for caps.
			byte* block = (byte*)Marshal.AllocHGlobal(size).ToPointer();
			for(int index = 0; index < size; index += 1) {
				block[index] = 0;
			}
			return block;
		}

		internal static void delete(void* block) {
			if(block != null) {
				Marshal.FreeHGlobal((IntPtr)block);
			}
		}

		/// <summary>
		/// Returns -1, not null, on failure.
		/// </summary>
		[DllImport("kernel32.dll")]
		internal static extern void* CreateFileW(char* name, uint access, uint share, void* security, uint disposition, uint flags, void* template);
		[DllImport("kernel32.dll")]
		internal static extern int CloseHandle(void* handle);
		[DllImport("kernel32.dll")]
		internal static extern int ReadFile(void* file, void* buffer, uint count, uint* read, _OVERLAPPED* ovlp);
		[DllImport("kernel32.dll")]
		internal static extern int WriteFile(void* file, void* buffer, uint count, uint* written, _OVERLAPPED* ovlp);
		[DllImport("kernel32.dll")]
		internal static extern int GetOverlappedResult(void* file, _OVERLAPPED* ovlp, uint* count, int wait);
		[DllImport("kernel32.dll")]
		internal static extern void* CreateEventW(void* security, int manual, int initial, char* name);
		[DllImport("kernel32.dll")]
		internal static extern int RegisterWaitForSingleObject(void** wait, void* obj, void* callback, void* context, uint milliseconds, uint flags);
		[DllImport("kernel32.dll")]
		internal static extern int UnregisterWait(void* wait);
		[DllImport("user32.dll")]
		internal static extern void* RegisterDeviceNotificationW(void* recipient, void* filter, uint flags);
		[DllImport("user32.dll")]
		internal static extern int UnregisterDeviceNotification(void* handle);
		[DllImport("hid.dll")]
		internal static extern void HidD_GetHidGuid(Guid* guid);
		/// <summary>
		/// The HidD_ calls return a byte that is nonzero on success.
		/// </summary>
		[DllImport("hid.dll")]
		internal static extern byte HidD_GetAttributes(void* device, void* attributes);
		[DllImport("hid.dll")]
		internal static extern byte HidD_GetManufacturerString(void* device, void* buffer, uint length);
		[DllImport("hid.dll")]
		internal static extern byte HidD_GetProductString(void* device, void* buffer, uint length);
		[DllImport("hid.dll")]
		internal static extern byte HidD_GetSerialNumberString(void* device, void* buffer, uint length);
		[DllImport("hid.dll")]
		internal static extern byte HidD_GetPreparsedData(void* device, void** preparsed);
		[DllImport("hid.dll")]
		internal static extern byte HidD_FreePreparsedData(void* preparsed);
		/// <summary>
		/// preparsed must come from HidD_GetPreparsedData and stay unfreed until this returns.
		/// </summary>
		[DllImport("hid.dll")]
		internal static extern int HidP_GetCaps(void* preparsed, _HIDP_CAPS* caps);
		/// <summary>
		/// The set this returns must be released with SetupDiDestroyDeviceInfoList.
		/// </summary>
		[DllImport("setupapi.dll")]
		internal static extern void* SetupDiGetClassDevsW(Guid* guid, char* enumerator, void* parent, uint flags);
		[DllImport("setupapi.dll")]
		internal static extern int SetupDiEnumDeviceInterfaces(void* set, void* info, Guid* guid, uint index, void* data);
		[DllImport("setupapi.dll")]
		internal static extern int SetupDiGetDeviceInterfaceDetailW(void* set, void* data, void* detail, uint size, uint* required, void* info);
		[DllImport("setupapi.dll")]
		internal static extern int SetupDiDestroyDeviceInfoList(void* set);
	}
}
