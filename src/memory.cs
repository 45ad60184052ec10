/*
 * Copies bytes between a managed array and raw memory, and defines the library's exception type.
 */
using System;

namespace HidNet {
	public class Memory {
		/// <summary>
		/// Copies Math.Min(to.Length, length) bytes. For example, an 8-byte array with length 64
		/// copies 8 bytes, and a zero or negative length copies nothing. The bytes pass through
		/// sbyte unchanged in bit pattern.
		/// </summary>
		public unsafe static void MemCpy(byte[] to, System.IntPtr from, int length) {
			int index;
			sbyte* buffer = (sbyte*)from.ToPointer();
			index = 0;
			if(0 < Math.Min(to.Length, length)) {
				do {
					to[index] = (byte)(*(buffer + index));
					index += 1;
				}
				while(index < Math.Min(to.Length, length));
			}
		}

		public unsafe static void MemCpy(System.IntPtr to, byte[] from, int length) {
			int index;
			sbyte* buffer = (sbyte*)to.ToPointer();
			index = 0;
			if(0 < Math.Min(from.Length, length)) {
				do {
					*(index + buffer) = (sbyte)from[index];
					index += 1;
				}
				while(index < Math.Min(from.Length, length));
			}
		}
	}

	public class HidException : System.Exception {
		public HidException(string message) : base(message) {
		}
	}
}
