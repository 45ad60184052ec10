// Lists the HID devices (of the vendor ids in hex given), writes a report to each and prints what comes in.
using System;
using System.Globalization;
using System.Linq;
using HidNet;

public static class Program {
	public static void Main(string[] args) {
		Hid hid = new Hid();
		if(args.Length > 0) {
			// Each argument is read as hex with no 0x prefix, so "abcd" keeps vendor 0xabcd. A
			// malformed argument throws before any device is listed.
			hid.VendorFilter = args.Select(arg => int.Parse(arg, NumberStyles.HexNumber)).ToArray();
		}
		hid.Plug += (sender, e) => Console.WriteLine("plug {0}", ((Device)sender).DeviceNo);
		hid.Report += (sender, e) => Console.WriteLine("report {0}: {1}", ((Device)sender).DeviceNo, BitConverter.ToString(e.Data));
		// Reading Handle creates the window, and its OnHandleCreated enumerates and adds the
		// devices. Devices is filled only after this line.
		IntPtr handle = hid.Handle;
		foreach(Device device in hid.Devices.Values) {
			Console.WriteLine("{0}: {1:x4} {2:x4} {3:x4} {4} {5} {6} in {7} out {8}", device.DeviceNo, device.VendorID, device.ProductID, device.VersionNumber, device.ManufacturerName, device.ProductName, device.SerialNumber, device.InReportLength, device.OutReportLength);
			try {
				if(device.CanWrite) {
					// Writes the bytes 1, 2, ... up to OutReportLength, such as 01-02-03-04 for a
					// length of 4.
					device.Write(Enumerable.Range(1, device.OutReportLength).Select(index => (byte)index).ToArray());
				}
			}
			catch(HidException e) {
				Console.WriteLine(e.Message);
			}
		}
		hid.Dispose();
	}
}
