// Hid and Device on the stand-in in stubs/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using HidNet;
using Xunit;

/// <summary>
/// Logs every Plug, Unplug and Report in order. The constructor creates the handle, so the devices
/// present are plugged before it returns. The filters are set first because deviceadd checks them
/// as each device is added.
/// </summary>
public class TestHid : Hid {
	public readonly List<string> Log = new List<string>();

	public TestHid(int[] vendors = null, int[] products = null) {
		this.VendorFilter = vendors;
		this.ProductFilter = products;
		this.Plug += (sender, e) => this.Log.Add("plug " + ((Device)sender).ProductName);
		this.Unplug += (sender, e) => this.Log.Add("unplug " + ((Device)sender).ProductName);
		this.Report += (sender, e) => this.Log.Add(((Device)sender).ProductName + " " + BitConverter.ToString(e.Data));
		this.CreateHandle();
	}

	// Plays Windows' part: a device-change message for the path.
	public void Send(int wparam, string path) {
		// The block holds 28 header bytes, then the path and its null at 2 bytes each. For "ab"
		// that is 28 + 6 = 34 = 30 + 2*2.
		IntPtr block = Marshal.AllocHGlobal(30 + 2 * path.Length);
		Marshal.WriteInt32(block, 4, 5);
		Marshal.Copy((path + "\0").ToCharArray(), 0, block + 28, path.Length + 1);
		// WndProc runs before the block is freed, so the handlers it reaches can still read the
		// path.
		Message m = Message.Create(this.Handle, 537, (IntPtr)wparam, block);
		this.WndProc(ref m);
		Marshal.FreeHGlobal(block);
	}
}

public class HidTests : IDisposable {
	private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

	public HidTests() {
		Directory.CreateDirectory(this.folder);
		Environment.SetEnvironmentVariable("HIDNET_DEVICES", this.folder);
		// Fields are vendor, product and version in hex, then the in and out report lengths, then
		// manufacturer|product|serial, as the assertion on device a shows.
		File.WriteAllText(this.path("a"), "1234 5678 0100 8 8 Acme|Widget|SN1");
		File.WriteAllText(this.path("b"), "abcd 0001 0200 4 0 Other|Gauge|X9");
	}

	public void Dispose() {
		Directory.Delete(this.folder, true);
	}

	private string path(string name) {
		return Path.Combine(this.folder, name);
	}

	[Fact]
	public void ListsTheDevicesPresentThroughTheFilters() {
		using(TestHid hid = new TestHid())
		using(TestHid vendors = new TestHid(new[] { 0xabcd }))
		using(TestHid products = new TestHid(null, new[] { 0x5678, 0x9999 })) {
			Device a = hid.Devices[0];
			Assert.Equal(new[] { "plug Widget", "plug Gauge" }, hid.Log);
			Assert.Equal(this.path("a") + " 1234 5678 0100 Acme SN1 8 8", string.Format("{0} {1:x4} {2:x4} {3:x4} {4} {5} {6} {7}", a.DevicePath, a.VendorID, a.ProductID, a.VersionNumber, a.ManufacturerName, a.SerialNumber, a.InReportLength, a.OutReportLength));
			Assert.Equal(new[] { "plug Gauge" }, vendors.Log);
			Assert.Equal(new[] { "plug Widget" }, products.Log);
		}
	}

	[Fact]
	public void DeviceChangesAndDisposeCloseTheDevices() {
		using(TestHid writer = new TestHid()) {
			TestHid hid = new TestHid(), disposed = new TestHid();
			File.WriteAllText(this.path("c"), "1111 2222 0001 2 2 New|Knob|K1");
			hid.Send(0x8000, this.path("c"));
			// The second arrival of c is a known path and the removal of "none" an unknown one.
			// Neither adds a log line.
			hid.Send(0x8000, this.path("c"));
			hid.Send(0x8004, this.path("none"));
			hid.Unplug += (sender, e) => ((Device)sender).Dispose();
			hid.Send(0x8004, this.path("a"));
			hid.Devices[1].Dispose();
			// a was unplugged and disposed and b was disposed, leaving only Knob's number 2.
			Assert.Equal(new[] { 2 }, hid.Devices.Keys);
			disposed.Dispose();
			writer.Devices[0].Write(new byte[] { 9 });
			Assert.Equal(new[] { "plug Widget", "plug Gauge", "plug Knob", "unplug Widget" }, hid.Log);
			// Only the two plug lines are logged, so disposing the Hid adds no Unplug.
			Assert.Equal(2, disposed.Log.Count);
			// Entries 0 and 1 are the plug lines. The one byte comes back padded with zeros to the
			// 8-byte report.
			Assert.Equal("Widget 09-00-00-00-00-00-00-00", writer.Log[2]);
			hid.Dispose();
		}
	}

	[Fact]
	public void WriteComesBackAsReports() {
		using(TestHid hid = new TestHid()) {
			hid.Devices[0].Write(new byte[] { 1, 2, 3 });
			hid.Report += (sender, e) => ((Device)sender).Dispose();
			// The nine bytes are cut to the 8-byte report, and the Report handler then disposes a.
			hid.Devices[0].Write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });
			Assert.Equal(new[] { "Widget 01-02-03-00-00-00-00-00", "Widget 01-02-03-04-05-06-07-08" }, hid.Log.GetRange(2, 2));
			// b's out report length is 0, and writing to it throws.
			Assert.Throws<HidException>(() => hid.Devices[1].Write(new byte[] { 1 }));
		}
	}

	[Fact]
	public void MemCpyCopiesTheShorterLength() {
		IntPtr block = Marshal.AllocHGlobal(4);
		Marshal.WriteInt32(block, 0);
		// MemCpy copies the shorter length. Here that is 2 of 3 bytes, then 1 byte at offset 2,
		// giving 1,2,4,0. Four bytes go into to, leaving its last two zero, and small takes 2.
		Memory.MemCpy(block, new byte[] { 1, 2, 3 }, 2);
		Memory.MemCpy(block + 2, new byte[] { 4 }, 4);
		byte[] to = new byte[6], small = new byte[2];
		Memory.MemCpy(to, block, 4);
		Memory.MemCpy(small, block, 4);
		Assert.Equal(new byte[] { 1, 2, 4, 0, 0, 0 }, to);
		Assert.Equal(new byte[] { 1, 2 }, small);
		Marshal.FreeHGlobal(block);
	}
}
