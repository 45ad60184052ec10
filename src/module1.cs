/*
 * Defines the event arguments that carry a data report's bytes, plus a callback delegate.
 */
using System;
using System.Windows.Forms;

namespace HidNet {
	internal delegate void CallbackDelegate(IntPtr cmp, byte value1);

	public class ReportEventArgs : EventArgs {
		private byte[] _data;

		public byte[] Data {
			get {
				return _data;
			}
			set {
				_data = value;
			}
		}
	}
}
