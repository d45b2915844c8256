/*
 * Exercises the decoder that pulls the serial and Bluetooth MAC out of a controller's boot log,
 * and the window that shows them. The decoder tests feed raw text straight in, while the window
 * tests launch the program's preview mode to get a PNG and then drive a real window on its own
 * message loop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace IxriRia.SerialReader {
public sealed class SerialLogDecoderTests {
    [Fact]
    public void DecodesSerialAndMacFromColouredBootLog() {
        var decoder = new SerialLogDecoder();
        // The first chunk breaks off inside "Serial", so this checks that a value split across two
        // Append calls is still found once the rest arrives. It also checks that ANSI colour codes
        // around the value are ignored.
        decoder.Append("\u001b[0;32mI (312) NVS: Model: BM01R02\u001b[0m\r\n\u001b[0;32mI (313) NVS: Ser");
        decoder.Append("ial: 0000AB12CD34\u001b[0m\r\nI (420) BTDM_INIT: Bluetooth MAC: aa:bb:cc:11:22:33\r\n");
        Assert.Equal("0000AB12CD34", decoder.Serial);
        // The MAC arrives in lower case and is expected back in upper case.
        Assert.Equal("AA:BB:CC:11:22:33", decoder.BluetoothMac);
    }

    [Theory]
    [InlineData("I (1) NVS: Model: BM01R02\nI (2) NVS: Serial: 0000AB12CD34\nE (3) NVS: DEVELOPMENT MODE: no serial\n", null)]
    [InlineData("I (2) NVS: Serial: 0000AB12CD34\n", null)]
    [InlineData("IxriRia controller\nI (2) NVS: Serial: 0000AB12CD34\n", "0000AB12CD34")]
    [InlineData("I (1) NVS: Model: BM01R02\u0001\nI (2) NVS: Serial: 0000AB12CD34\n", null)]
    [InlineData("I (1) NVS: Model: BM01R02{pad}\nI (2) NVS: Serial: 0000AB12CD34\n", null)]
    public void SerialNeedsTheBrandAndNoErrorOnReadableLines(string log, string serial) {
        var decoder = new SerialLogDecoder();
        // InlineData takes only constants, so "{pad}" stands for 5000 spaces that make the Model
        // line overlong. With that padding the serial must stay null.
        decoder.Append(log.Replace("{pad}", new string(' ', 5000)));
        Assert.Equal(serial, decoder.Serial);
    }
}

public sealed class SerialWindowTests {
    [Fact]
    public void PreviewWritesTheWindowAsPng() {
        string shot = Path.GetTempFileName();
        // Runs the assembly that holds SerialLogDecoder under mono with --preview, which is
        // expected to write the window image to the temporary file.
        using (Process preview = Process.Start(new ProcessStartInfo("mono",
                "\"" + typeof(SerialLogDecoder).Assembly.Location + "\" --preview \"" + shot + "\"") { UseShellExecute = false })) {
            // Waits at most 60 seconds so a hung preview fails the test instead of blocking it.
            Assert.True(preview.WaitForExit(60000));
            Assert.Equal(0, preview.ExitCode);
        }
        using (var window = new SerialWindow(shot))
        using (var image = Image.FromFile(shot)) Assert.Equal(window.Size, image.Size);
        File.Delete(shot);
    }

    [Fact]
    public void CtrlCCopiesSerialAndCtrlShiftCTheMac() {
        string shot = Path.GetTempFileName(), serial = null, mac = null, hint = null;
        // Clipboard access and Application.Run need a single-threaded apartment, so the window
        // gets its own thread, which is set to STA before it starts.
        var thread = new Thread(delegate() {
            var window = new SerialWindow(shot);
            // Added after the window's own handler, so the preview's sample data is already shown.
            window.Shown += delegate {
                // OnKeyDown is protected on Control, so it is called through reflection to
                // simulate the key presses without a real keyboard.
                MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
                keyDown.Invoke(window, new object[] { new KeyEventArgs(Keys.Control | Keys.C) });
                serial = Clipboard.GetText();
                keyDown.Invoke(window, new object[] { new KeyEventArgs(Keys.Control | Keys.Shift | Keys.C) });
                mac = Clipboard.GetText();
                // Reads the fourth child control, whose text is expected to switch to "Copied"
                // after a copy.
                hint = window.Controls[3].Text;
            };
            Application.Run(window);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start(); thread.Join();
        File.Delete(shot);
        Assert.Equal("0000AB12CD34", serial);
        Assert.Equal("AA:BB:CC:11:22:33", mac);
        Assert.Equal("Copied", hint);
    }
}
}
