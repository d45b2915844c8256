/*
 * Tests UsbSerialReader end to end through the device table in pnp-devices.txt and, for live runs,
 * a Python script that writes that table and plays a boot log. Read starts a reader, collects
 * every ReaderState it reports, and stops at the first one the caller's predicate accepts.
 * WithDevice keeps the script running only while a test body executes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace IxriRia.SerialReader {
// The device list stand-in reads pnp-devices.txt from the current folder, so these tests take turns.
[Collection("pnp-devices.txt")]
public sealed class UsbSerialReaderTests : IDisposable {
    const string Ch340 = "USB\\VID_1A86&PID_7523\\5&1&0&1\tUSB-SERIAL CH340 (COM7)\t";

    /// <summary>
    /// Each test starts with no device table, and Dispose removes both files again afterwards.
    /// </summary>
    public UsbSerialReaderTests() { File.Delete("pnp-devices.txt"); }
    public void Dispose() { File.Delete("pnp-devices.txt"); File.Delete("boot.log"); }

    /// <summary>Runs a reader as SerialWindow does and returns its reports up to the one that ends the test.</summary>
    static List<ReaderState> Read(Predicate<ReaderState> last) {
        var states = new List<ReaderState>();
        var done = new ManualResetEvent(false);
        using (var reader = new UsbSerialReader(delegate(ReaderState state) {
            // Reports may come from the reader's own thread, hence the lock. Once done is set,
            // later reports are dropped, so the list ends at the matching state.
            lock (states) if (!done.WaitOne(0)) { states.Add(state); if (last(state)) done.Set(); }
        })) { reader.Start(); done.WaitOne(30000); }
        lock (states) return new List<ReaderState>(states);
    }

    /// <summary>Plugs the device stand-in in for the body and unplugs it with SIGTERM after.</summary>
    static void WithDevice(string arguments, Action body) {
        string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/ixriria_device.py");
        using (Process device = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + arguments) { UseShellExecute = false })) {
            try {
                // Polls up to 200 times at 50 ms, so about 10 seconds, for the script to write the
                // device table.
                for (int i = 0; i < 200 && !File.Exists("pnp-devices.txt"); i++) Thread.Sleep(50);
                body();
            } finally {
                // Sends SIGTERM through the kill command so the script can take the device away
                // before the test ends.
                using (Process kill = Process.Start("kill", "-TERM " + device.Id)) kill.WaitForExit();
                device.WaitForExit();
            }
        }
    }

    /// <summary>
    /// Rows cover an empty table, a device with code 45, two present CH340s, error code 10, and a
    /// name with no "(COMn)" part. Each row expects the message shown for that case.
    /// </summary>
    [Theory]
    [InlineData("", "Connect IxriRia via USB")]
    [InlineData(Ch340 + "45\n", "Connect IxriRia via USB")]
    [InlineData(Ch340 + "0\nUSB\\VID_1A86&PID_7523\\5&2&0&1\tUSB-SERIAL CH340 (COM8)\t0\n", "Keep only one IxriRia / CH340 connected.")]
    [InlineData(Ch340 + "10\n", "CH340 device error: 10. Reconnect USB.")]
    [InlineData("USB\\VID_1A86&PID_7523\\5&1&0&1\tUSB-SERIAL CH340\t0\n", "Windows has not assigned a CH340 COM port yet.")]
    public void FindingTheDeviceTellsWhatIsWrong(string table, string message) {
        File.WriteAllText("pnp-devices.txt", table);
        // Only the reader's first report is checked.
        Assert.Equal(message, Read(delegate { return true; })[0].Message);
    }

    [Fact]
    public void ReadsTheIdentityAfterRestartingTheController() {
        File.WriteAllText("boot.log", "I (312) NVS: Model: BM01R02\r\nI (313) NVS: Serial: 0000AB12CD34\r\n"
            + "I (420) BTDM_INIT: Bluetooth MAC: aa:bb:cc:11:22:33\r\n");
        WithDevice("boot.log", delegate {
            // Stops at the first report that carries the MAC or an error.
            List<ReaderState> states = Read(delegate(ReaderState state) { return state.BluetoothMac != null || state.Error; });
            Assert.Contains(states, delegate(ReaderState state) { return state.Message == "Restarting IxriRia…"; });
            ReaderState last = states[states.Count - 1];
            Assert.Equal("0000AB12CD34", last.Serial);
            Assert.Equal("AA:BB:CC:11:22:33", last.BluetoothMac);
            Assert.Equal("Click the serial number or MAC to copy", last.Message);
        });
    }

    [Fact]
    public void InstallsTheDriverThroughTheElevatedHelper() {
        File.WriteAllText("boot.log", "");
        // Runs the script with --no-driver and an empty boot log. The first report must announce
        // the install, and the last one is expected to be the unsupported-Windows message with no
        // driver retry offered.
        WithDevice("boot.log --no-driver", delegate {
            List<ReaderState> states = Read(delegate(ReaderState state) { return state.Error; });
            Assert.StartsWith("Installing CH340…", states[0].Message);
            ReaderState last = states[states.Count - 1];
            Assert.Equal("Driver installation requires Windows 10 / 11.", last.Message);
            Assert.False(last.CanRetryDriver);
        });
    }
}
}
