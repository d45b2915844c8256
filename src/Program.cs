/*
 * Shows a small window that reads an IxriRia device's serial number and Bluetooth MAC from its USB
 * serial log and lets the user copy them. Main picks a mode from the arguments. SerialWindow then
 * starts a UsbSerialReader, whose background thread finds the USB serial adapter through WMI,
 * handles driver installation, opens the COM port and feeds the received text to a
 * SerialLogDecoder. Each result comes back as an immutable ReaderState through a callback, and the
 * window moves that callback onto the UI thread with BeginInvoke. Preview mode instead renders
 * sample data to an image file and closes without touching USB.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace IxriRia.SerialReader {
/// <summary>
/// Entry point; it chooses between the elevated driver helper, the preview renderer and the normal
/// single-instance window.
/// </summary>
static class Program {
    /// <summary>
    /// Called once at startup so Windows does not bitmap-scale the window; the call is wrapped
    /// because the entry point may be absent.
    /// </summary>
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    [STAThread]
    static void Main(string[] args) {
        // Fixing both default cultures to en-US makes every thread, including the reader's worker
        // thread, format text the same way whatever the user's regional settings are.
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        // The helper path runs before any UI setup and returns the helper's result as the process
        // exit code, so whoever started this process can read the outcome.
        if (args.Length == 1 && args[0] == "--install-ch340") { Environment.ExitCode = Ch340Driver.RunElevatedHelper(); return; }
        try { SetProcessDPIAware(); } catch (EntryPointNotFoundException) { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Only the exact form "--preview <path>" enables preview; the path is resolved to an
        // absolute path against the current directory.
        string preview = args.Length == 2 && args[0] == "--preview"
            ? System.IO.Path.GetFullPath(args[1])
            : null;
        // Any other non-empty argument list is rejected here, including "--preview" without a path
        // or with extra arguments.
        if (args.Length != 0 && preview == null) {
            MessageBox.Show("Unknown command-line arguments.", "IxriRia GetSerial",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        bool createdNew;
        // The mutex is requested with initial ownership, and createdNew is false when a mutex of
        // that name already exists in this session. Preview and normal mode use different names,
        // so a preview can run while the reader window is open.
        using (var singleInstance = new Mutex(true,
                preview == null ? @"Local\IxriRiaSerialReader" : @"Local\IxriRiaSerialPreview",
                out createdNew)) {
            if (!createdNew) {
                MessageBox.Show("IxriRia GetSerial is already running.",
                    "IxriRia GetSerial", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The mutex stays held until Run returns, which happens when the window closes.
            Application.Run(new SerialWindow(preview));
        }
    }
}

/// <summary>
/// Main window that shows the logo, the serial number, the Bluetooth MAC and a status hint, and
/// owns the UsbSerialReader for its whole lifetime.
/// </summary>
sealed class SerialWindow : Form {
    readonly Label number = new Label();
    readonly Label bluetooth = new Label();
    readonly Label hint = new Label();
    readonly ToolTip tooltip = new ToolTip();
    /// <summary>
    /// Copy of the embedded logo; it is kept for the form's life and disposed in OnFormClosed.
    /// </summary>
    readonly Bitmap logo;
    /// <summary>
    /// Absolute output path in preview mode, or null in normal mode.
    /// </summary>
    readonly string preview;
    UsbSerialReader reader;
    /// <summary>
    /// Last values applied by SetState; null means not known yet, and it also makes clicking or
    /// Ctrl+C do nothing.
    /// </summary>
    string serial;
    string bluetoothMac;
    /// <summary>
    /// Latest reader message, put back into the hint when the "Copied" notice times out.
    /// </summary>
    string statusMessage;
    /// <summary>
    /// True while the current state offers a driver retry; the click handler clears it so repeated
    /// clicks send only one request.
    /// </summary>
    bool canRetryDriver;
    /// <summary>
    /// One-shot timer that keeps the "Copied" notice visible for 1.8 s.
    /// </summary>
    readonly System.Windows.Forms.Timer copied = new System.Windows.Forms.Timer { Interval = 1800 };

    internal SerialWindow(string preview) {
        this.preview = preview;
        // The resource is copied into a new Bitmap so the stream and the source image can be
        // disposed right away, because a Bitmap built from a stream needs that stream to stay
        // open.
        using (var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("IxriRia.Logo"))
        using (var source = new Bitmap(stream)) logo = new Bitmap(source);
        using (var icon = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("IxriRia.Icon"))
            Icon = new Icon(icon);
        Text = preview == null ? "IxriRia GetSerial" : "IxriRia GetSerial · PREVIEW";
        ClientSize = new Size(400, 280);
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        // The background takes the colour of the logo's top-left pixel so the form blends into the
        // image's edges.
        BackColor = logo.GetPixel(0, 0);
        ForeColor = Color.White;
        DoubleBuffered = true;
        Font = new Font("Segoe UI", 10F);

        var picture = new PictureBox {
            Image = logo, SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(18, 0), Size = new Size(364, 162), TabStop = false,
            AccessibleName = "IxriRia Device Controllers"
        };
        // The labels slightly overlap the bottom of the 162 px picture; positions are in 96-DPI
        // units and are scaled by AutoScaleMode.Dpi.
        number.Text = "Serial: —";
        number.Location = new Point(16, 151);
        number.Size = new Size(368, 43);
        number.Font = new Font("Consolas", 19F, FontStyle.Regular);
        number.TextAlign = ContentAlignment.MiddleCenter;
        number.AccessibleName = "IxriRia serial number";
        bluetooth.Text = "Bluetooth MAC: —";
        bluetooth.Location = new Point(16, 194);
        bluetooth.Size = new Size(368, 34);
        bluetooth.Font = new Font("Consolas", 13F, FontStyle.Regular);
        bluetooth.TextAlign = ContentAlignment.MiddleCenter;
        bluetooth.AccessibleName = "Bluetooth MAC IxriRia";
        hint.Text = "Connect IxriRia via USB";
        hint.Location = new Point(16, 235);
        hint.Size = new Size(368, 38);
        hint.TextAlign = ContentAlignment.MiddleCenter;
        hint.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
        hint.ForeColor = Color.FromArgb(151, 157, 165);
        Controls.Add(picture); Controls.Add(number); Controls.Add(bluetooth); Controls.Add(hint);
        // A click copies the value; CopyValue ignores null, so clicks before anything has been
        // read do nothing.
        number.Click += delegate { CopyValue(serial); };
        bluetooth.Click += delegate { CopyValue(bluetoothMac); };
        // The hint works as a retry button only when the last state allowed a driver retry. The
        // request is just a flag that the worker checks on its next pass.
        hint.Click += delegate {
            if (!canRetryDriver || reader == null) return;
            canRetryDriver = false;
            hint.Cursor = Cursors.Default;
            reader.RetryDriverInstallation();
        };
        // KeyPreview sends key presses to the form first, so the shortcuts work whichever control
        // is active.
        KeyPreview = true;
        KeyDown += delegate(object sender, KeyEventArgs e) {
            if (e.Control && e.KeyCode == Keys.C) {
                CopyValue(e.Shift ? bluetoothMac : serial);
                e.Handled = true;
            }
        };
        // When the notice expires, the hint shows the latest status, which may have changed while
        // the notice was on screen.
        copied.Tick += delegate { copied.Stop(); hint.Text = statusMessage; };
        Shown += OnShown;
    }

    /// <summary>
    /// Runs once the window is visible, so DrawToBitmap and BeginInvoke find a created window
    /// handle.
    /// </summary>
    void OnShown(object sender, EventArgs args) {
        if (preview != null) {
            // Preview fills the labels with fixed sample data and never creates a reader, so
            // OnFormClosed has nothing to stop.
            SetState(new ReaderState("0000AB12CD34", "Sample data · USB is not used", false, "AA:BB:CC:11:22:33"));
            // The 150 ms delay lets the form paint before it is captured; after saving, Close ends
            // Application.Run.
            System.Windows.Forms.Timer snapshot = new System.Windows.Forms.Timer { Interval = 150 };
            snapshot.Tick += delegate {
                snapshot.Stop();
                using (var image = new Bitmap(Width, Height)) {
                    DrawToBitmap(image, new Rectangle(0, 0, Width, Height));
                    image.Save(preview);
                }
                snapshot.Dispose();
                Close();
            };
            snapshot.Start();
            return;
        }

        // The callback runs on the worker thread and posts SetState to the UI thread. It drops the
        // update when the form is gone, including when BeginInvoke throws
        // InvalidOperationException because no valid handle remains.
        reader = new UsbSerialReader(delegate(ReaderState state) {
            if (IsDisposed || Disposing) return;
            try { BeginInvoke(new Action(delegate { SetState(state); })); }
            catch (InvalidOperationException) { }
        });
        reader.Start();
    }

    /// <summary>
    /// Applies one ReaderState to every label, cursor, colour and tooltip. The changed flag
    /// compares only the serial and MAC, so a new message alone does not cancel the "Copied"
    /// notice.
    /// </summary>
    void SetState(ReaderState state) {
        if (state == null) return;
        bool changed = serial != state.Serial || bluetoothMac != state.BluetoothMac;
        serial = state.Serial;
        bluetoothMac = state.BluetoothMac;
        statusMessage = state.Message;
        canRetryDriver = state.CanRetryDriver;
        number.Text = "Serial: " + (serial ?? "—");
        number.ForeColor = serial == null ? Color.FromArgb(155, 163, 174) : Color.White;
        number.Cursor = serial == null ? Cursors.Default : Cursors.Hand;
        bluetooth.Text = "Bluetooth MAC: " + (bluetoothMac ?? "—");
        bluetooth.ForeColor = bluetoothMac == null ? Color.FromArgb(155, 163, 174) : Color.White;
        bluetooth.Cursor = bluetoothMac == null ? Cursors.Default : Cursors.Hand;
        hint.Cursor = canRetryDriver ? Cursors.Hand : Cursors.Default;
        // While the notice is showing and the identity is unchanged, the new message is only
        // stored and appears when the timer fires. A changed serial or MAC replaces the notice at
        // once and stops the timer below.
        if (changed || !copied.Enabled) hint.Text = state.Message;
        // Error states tint the hint orange; all other states use the same grey as the initial
        // hint.
        hint.ForeColor = state.Error ? Color.FromArgb(231, 163, 130) : Color.FromArgb(151, 157, 165);
        tooltip.SetToolTip(number, serial == null
            ? "The serial number will appear after reading the USB log"
            : "Copy serial number · Ctrl+C");
        tooltip.SetToolTip(bluetooth, bluetoothMac == null
            ? "The Bluetooth MAC will be read from the USB log"
            : "Copy Bluetooth MAC · Ctrl+Shift+C");
        tooltip.SetToolTip(hint, canRetryDriver ? "Retry CH340 driver installation" : null);
        if (changed) copied.Stop();
    }

    /// <summary>
    /// Clipboard.SetText throws ExternalException when another process holds the clipboard; each
    /// successful copy restarts the 1.8 s timer.
    /// </summary>
    void CopyValue(string value) {
        if (value == null) return;
        try { Clipboard.SetText(value); hint.Text = "Copied"; copied.Stop(); copied.Start(); }
        catch (ExternalException) {
            hint.Text = "The clipboard is busy. Please try again.";
        }
    }

    /// <summary>
    /// Disposing the reader signals the worker and waits briefly for it before the form's resources
    /// are released.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) {
        if (reader != null) reader.Dispose();
        copied.Dispose(); tooltip.Dispose(); logo.Dispose(); base.OnFormClosed(e);
    }
}

/// <summary>Device identity extracted from IxriRia firmware logs.</summary>
sealed class ReaderState {
    internal readonly string Serial;
    internal readonly string BluetoothMac;
    internal readonly string Message;
    internal readonly bool Error;
    internal readonly bool CanRetryDriver;
    /// <summary>
    /// A null Serial or BluetoothMac means not known; Error only sets the hint colour, and
    /// CanRetryDriver makes the hint clickable.
    /// </summary>
    internal ReaderState(string serial, string message, bool error,
        string bluetoothMac = null, bool canRetryDriver = false) {
        Serial = serial; BluetoothMac = bluetoothMac; Message = message; Error = error;
        CanRetryDriver = canRetryDriver;
    }
}

/// <summary>
/// Polls for the USB serial device on one background thread and sends every status through the
/// report callback, which runs on that thread.
/// </summary>
sealed class UsbSerialReader : IDisposable {
    readonly Action<ReaderState> report;
    Thread worker;
    /// <summary>
    /// Retry flag set from the UI thread and read and cleared by the worker with Interlocked; 1
    /// means a retry was requested.
    /// </summary>
    int retryDriver;
    /// <summary>
    /// After the first automatic install attempt, further installs happen only when retryDriver is
    /// set.
    /// </summary>
    bool driverAttempted;
    /// <summary>
    /// Kept from the last install result and reused, together with driverMessage, on every later
    /// pass that still finds a missing driver.
    /// </summary>
    bool driverCanRetry;
    string driverMessage;
    /// <summary>
    /// Set once by Dispose; every wait in the worker uses it, so a stop cuts sleeps short and ends
    /// the loop.
    /// </summary>
    readonly ManualResetEvent stop = new ManualResetEvent(false);
    internal UsbSerialReader(Action<ReaderState> report) { this.report = report; }
    internal void RetryDriverInstallation() { Interlocked.Exchange(ref retryDriver, 1); }
    /// <summary>
    /// The thread is a background thread so it cannot keep the process alive if the Join in Dispose
    /// times out.
    /// </summary>
    internal void Start() { worker = new Thread(Run); worker.IsBackground = true; worker.Name = "IxriRia USB serial"; worker.Start(); }

    /// <summary>
    /// Each pass scans for devices and takes one branch: more than one adapter, driver needed,
    /// nothing usable, or one port to read. Passes are 1 s apart unless stop interrupts the wait or
    /// the driver branch uses its own 2 s delay.
    /// </summary>
    void Run() {
        ReaderState lastReport = null;
        while (!stop.WaitOne(0)) {
            try {
                bool needsDriver;
                int presentCount;
                string problem;
                var devices = FindDevices(out needsDriver, out presentCount, out problem);
                if (stop.WaitOne(0)) break;
                // The count includes adapters in error states, so two plugged-in adapters block
                // reading even if only one has a COM port.
                if (presentCount > 1) { report(new ReaderState(null, "Keep only one IxriRia / CH340 connected.", true)); }
                else if (needsDriver) {
                    // The first driver-needed pass installs automatically, and later passes
                    // install only after a click. When !driverAttempted short-circuits the
                    // condition, the flag is cleared on the next line instead.
                    if (!driverAttempted || Interlocked.Exchange(ref retryDriver, 0) != 0) {
                        Interlocked.Exchange(ref retryDriver, 0);
                        driverAttempted = true;
                        report(new ReaderState(null, "Installing CH340…\nApprove the Windows UAC prompt.", false));
                        DriverInstallResult result = Ch340Driver.Install();
                        // Clicks made while the installer ran are discarded, so they do not start
                        // a second install right away.
                        Interlocked.Exchange(ref retryDriver, 0);
                        if (stop.WaitOne(0)) break;
                        // A retry is offered for every result except RebootRequired and
                        // Unsupported.
                        driverCanRetry = result != DriverInstallResult.RebootRequired
                            && result != DriverInstallResult.Unsupported;
                        switch (result) {
                        case DriverInstallResult.Success:
                        case DriverInstallResult.NotNeeded: driverMessage = "COM port not available yet.\nClick here to retry installation."; break;
                        case DriverInstallResult.ExistingDevice: driverMessage = "Disconnect other CH340 / CH341 devices.\nClick here to retry."; break;
                        case DriverInstallResult.RebootRequired: driverMessage = "Restart Windows to finish driver installation."; break;
                        case DriverInstallResult.Cancelled: driverMessage = "Installation cancelled.\nClick here to retry."; break;
                        case DriverInstallResult.Unsupported: driverMessage = "Driver installation requires Windows 10 / 11."; break;
                        default: driverMessage = "Could not install the driver.\nClick here to retry."; break;
                        }
                        report(new ReaderState(null, "Checking USB after installation…", false));
                        // After 2 s the loop starts over with a fresh device scan and skips the 1
                        // s wait at the bottom.
                        if (stop.WaitOne(2000)) break;
                        continue;
                    }
                    // Without a new attempt, the last install outcome is shown again and marked as
                    // an error.
                    report(new ReaderState(null, driverMessage, true, null, driverCanRetry));
                }
                else if (devices.Count == 0) { report(new ReaderState(null, problem ?? "Connect IxriRia via USB", problem != null)); }
                else {
                    // Only the first COM port found is used; the presentCount check above already
                    // rejects several present adapters.
                    Device device = devices[0];
                    try {
                        report(new ReaderState(null, "Connecting to " + device.Port + "…", false));
                        // Opens at 921600 baud, 8 data bits, no parity, one stop bit and no
                        // handshake; DTR and RTS are set low before Open.
                        using (var port = new SerialPort(device.Port, 921600, Parity.None, 8, StopBits.One)) {
                            port.Handshake = Handshake.None; port.DtrEnable = false; port.RtsEnable = false;
                            // The 150 ms read timeout keeps each Read short, so the read loops
                            // notice stop within about that time; ReadPacket swallows the
                            // resulting TimeoutException.
                            port.ReadTimeout = 150; port.WriteTimeout = 150; port.ReadBufferSize = 64 * 1024;
                            if (stop.WaitOne(0)) break;
                            port.Open();
                            SerialLogDecoder decoder = new SerialLogDecoder();
                            // A short 250 ms read picks up output that is already flowing from a
                            // running device.
                            ReadLog(port, decoder, 250);
                            // If that read produced neither a serial nor an error, RTS is raised
                            // for 100 ms and then lowered, the state is reported as a restart, and
                            // a new decoder parses the startup log from a clean state.
                            if (decoder.Serial == null && decoder.Error == null && !stop.WaitOne(0)) {
                                report(new ReaderState(null, "Restarting IxriRia…", false));
                                decoder = new SerialLogDecoder();
                                try {
                                    port.DtrEnable = false;
                                    port.RtsEnable = true;
                                    port.DtrEnable = false;
                                    stop.WaitOne(100);
                                } finally {
                                    port.RtsEnable = false;
                                    port.DtrEnable = false;
                                }
                                if (!stop.WaitOne(0)) report(new ReaderState(null, "Reading the startup log…", false));
                            }
                            // Reads the log for up to 30 s; ReadLog returns early once both serial
                            // and MAC are known.
                            ReadLog(port, decoder, 30000);
                            if (stop.WaitOne(0)) break;
                            // This final report runs with waiting set to false, which turns a
                            // still-missing serial into an error message.
                            ReportIdentity(decoder, false);
                            byte[] buffer = new byte[4096];
                            while (!stop.WaitOne(0)) ReadPacket(port, decoder, buffer, false);
                            break;
                        }
                    }
                    catch (UnauthorizedAccessException) { lastReport = new ReaderState(null, device.Port + " is busy. Close the serial monitor.", true); }
                    catch (Exception ex) { if (!(ex is System.IO.IOException) && !(ex is InvalidOperationException) && !(ex is ArgumentException)) throw; lastReport = new ReaderState(null, "Could not read USB. Reconnect IxriRia.", true); }
                    report(lastReport);
                }
            }
            catch (Exception) { report(new ReaderState(null, "USB port not found. Restart this app.", true)); }
            // This 1 s wait also serves as the retry delay after a failed read.
            if (stop.WaitOne(1000)) break;
        }
    }

    /// <summary>
    /// Queries WMI for Plug and Play entities with the matched USB vendor and product IDs. Every
    /// entity whose ConfigManagerErrorCode is not 45 counts as present. Code 28 sets needsDriver,
    /// while any other nonzero code or a name without a COM port sets problem, and the last such
    /// entity wins. The remaining entities each add their COM port once.
    /// </summary>
    static List<Device> FindDevices(out bool needsDriver, out int presentCount, out string problem) {
        needsDriver = false; presentCount = 0; problem = null; List<Device> result = new List<Device>();
        using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT Name, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB%VID_1A86&PID_7523%'"))
        using (System.Management.ManagementObjectCollection devices = searcher.Get()) {
            foreach (System.Management.ManagementObject rawDevice in devices) {
                using (System.Management.ManagementObject device = rawDevice) {
                    string pnp = Convert.ToString(device["PNPDeviceID"]);
                    // The WQL LIKE pattern allows text between USB and VID, so the regex keeps
                    // only IDs that begin exactly with USB\VID_1A86&PID_7523 followed by & or a
                    // backslash.
                    if (!Regex.IsMatch(pnp, @"^USB\\VID_1A86&PID_7523(?:&|\\)", RegexOptions.IgnoreCase)) continue;
                    // A missing error code is treated as 0.
                    uint code = Convert.ToUInt32(device["ConfigManagerErrorCode"] ?? 0);
                    if (code == 45) continue;
                    presentCount++;
                    if (code == 28) { needsDriver = true; continue; }
                    if (code != 0) { problem = "CH340 device error: " + code + ". Reconnect USB."; continue; }
                    string name = Convert.ToString(device["Name"]);
                    // The port comes from the friendly name; for example, "Device (com7)" yields
                    // COM7 after upper-casing.
                    Match match = Regex.Match(name, @"\((COM[0-9]+)\)", RegexOptions.IgnoreCase);
                    if (!match.Success) { problem = "Windows has not assigned a CH340 COM port yet."; continue; }
                    string port = match.Groups[1].Value.ToUpperInvariant();
                    if (!result.Exists(delegate(Device candidate) { return candidate.Port == port; })) result.Add(new Device { Port = port });
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Reads until the time limit passes, stop is set, or both serial and MAC are known; a decoder
    /// error alone does not end it early. One blocking Read can run past the limit by up to the 150
    /// ms timeout.
    /// </summary>
    void ReadLog(SerialPort port, SerialLogDecoder decoder, int milliseconds) {
        byte[] buffer = new byte[4096];
        System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
        while (!stop.WaitOne(0) && timer.ElapsedMilliseconds < milliseconds &&
               (decoder.Serial == null || decoder.BluetoothMac == null)) ReadPacket(port, decoder, buffer, true);
    }

    /// <summary>
    /// Each chunk is decoded as ASCII and fed to the decoder. A report is sent only when Serial,
    /// BluetoothMac or Error changes, so steady log traffic does not flood the UI.
    /// </summary>
    void ReadPacket(SerialPort port, SerialLogDecoder decoder, byte[] buffer, bool waiting) {
        try {
            int n = port.Read(buffer, 0, buffer.Length);
            if (n <= 0) return;
            string oldSerial = decoder.Serial, oldBluetoothMac = decoder.BluetoothMac, oldError = decoder.Error;
            decoder.Append(Encoding.ASCII.GetString(buffer, 0, n));
            if (oldSerial != decoder.Serial || oldBluetoothMac != decoder.BluetoothMac || oldError != decoder.Error) ReportIdentity(decoder, waiting);
        } catch (TimeoutException) { }
    }

    /// <summary>
    /// A decoder error takes priority as the message. Otherwise the text depends on what is known
    /// and on waiting, which is true during the timed reads and false afterwards. The state is
    /// marked as an error when the decoder has one, or when reading is over without a serial.
    /// </summary>
    void ReportIdentity(SerialLogDecoder decoder, bool waiting) {
        string message = decoder.Error;
        if (message == null) {
            if (decoder.Serial != null && decoder.BluetoothMac != null) message = "Click the serial number or MAC to copy";
            else if (waiting) message = decoder.Serial != null ? "Serial found. Reading Bluetooth MAC…" : "Reading the serial number…";
            else message = decoder.Serial != null ? "No Bluetooth MAC received in the USB log yet." : "Serial not received. Reconnect USB.";
        }
        report(new ReaderState(decoder.Serial, message, decoder.Error != null || (!waiting && decoder.Serial == null), decoder.BluetoothMac, false));
    }

    /// <summary>
    /// Join waits at most 350 ms, so the worker may still be inside a read or the driver installer
    /// when this returns.
    /// </summary>
    public void Dispose() { stop.Set(); if (worker != null) worker.Join(350); }
    sealed class Device { internal string Port; }
}

/// <summary>
/// Extracts the IxriRia serial number and Bluetooth MAC from UART log lines.  The parser understands
/// ESP-IDF's "I (123) NVS: " prefix and only evaluates the NVS, BID and BTDM_INIT tags.
/// </summary>
public sealed class SerialLogDecoder {
    /// <summary>
    /// Lines longer than this are dropped whole rather than parsed in truncated form.
    /// </summary>
    const int MaximumLineLength = 4096;
    /// <summary>
    /// Matches ANSI CSI escape sequences such as colour codes, which are removed before parsing.
    /// </summary>
    static readonly Regex Ansi = new Regex("\x001B\\[[0-?]*[ -/]*[@-~]", RegexOptions.CultureInvariant);
    /// <summary>
    /// Example: "I (123) NVS: Serial: 0000AB12CD34" gives tag NVS and text "Serial: 0000AB12CD34".
    /// </summary>
    static readonly Regex TaggedLine = new Regex("^(?:[IWEVD]\\s+\\([0-9]+\\)\\s+)?(?<tag>NVS|BID|BTDM_INIT):\\s*(?<text>.*)$",
        RegexOptions.CultureInvariant);
    static readonly Regex ModelLine = new Regex("^Model:\\s*BM[0-9]{2}R[0-9]{2}\\s*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Requires exactly twelve uppercase letters or digits; lowercase text or any other length is
    /// ignored.
    /// </summary>
    static readonly Regex SerialLine = new Regex("^Serial:\\s*(?<serial>[A-Z0-9]{12})\\s*$", RegexOptions.CultureInvariant);
    static readonly Regex BluetoothMacLine = new Regex("^Bluetooth MAC:\\s*(?<mac>[0-9A-Fa-f]{2}(?::[0-9A-Fa-f]{2}){5})\\s*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The brand word anywhere in a clean line, in any case, marks the device as IxriRia.
    /// </summary>
    static readonly Regex Brand = new Regex("\\bIxriRia\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Holds the partial line between Append calls, because a single read can split a line.
    /// </summary>
    readonly StringBuilder line = new StringBuilder(256);
    /// <summary>
    /// True from the moment a line exceeds the limit until its newline arrives.
    /// </summary>
    bool discardingOversizedLine;
    /// <summary>
    /// Serial seen in the log, held back until the device is confirmed as IxriRia;
    /// bluetoothCandidate does the same for the MAC.
    /// </summary>
    string candidate;
    string bluetoothCandidate;

    public string Serial { get; private set; }
    public string BluetoothMac { get; private set; }
    public string Error { get; private set; }
    /// <summary>
    /// Set by the brand word or by an NVS model line, and it stays true for the life of this
    /// decoder.
    /// </summary>
    public bool IsIxriRia { get; private set; }

    /// <summary>Adds text from the serial stream and updates <see cref="Serial"/> when known.</summary>
    public void Append(string chunk) {
        // Worked case: the chunk "ab\ncd" processes "ab" and keeps "cd" buffered. When 4096
        // characters are buffered and one more non-newline arrives, the buffer is emptied and
        // everything up to the next newline is skipped, so a line of exactly 4096 characters is
        // still processed.
        if (string.IsNullOrEmpty(chunk)) return;
        for (int i = 0; i < chunk.Length; i++) {
            char ch = chunk[i];
            if (ch == '\n') {
                if (!discardingOversizedLine) ProcessLine(line.ToString());
                line.Length = 0; discardingOversizedLine = false;
            } else if (!discardingOversizedLine) {
                if (line.Length == MaximumLineLength) { line.Length = 0; discardingOversizedLine = true; }
                else line.Append(ch);
            }
        }
    }

    /// <summary>
    /// Removes escape sequences and a trailing CR, rejects lines with control or non-ASCII
    /// characters, updates flags and candidates from the tag, and then republishes Serial and
    /// BluetoothMac.
    /// </summary>
    void ProcessLine(string raw) {
        string clean = Ansi.Replace(raw, string.Empty);
        if (clean.EndsWith("\r", StringComparison.Ordinal)) clean = clean.Substring(0, clean.Length - 1);
        // Lines containing non-printable characters are binary noise and are ignored.
        for (int i = 0; i < clean.Length; i++) {
            char ch = clean[i];
            // Tab is the only control character allowed, and any character above '~' also rejects
            // the line.
            if ((ch < ' ' && ch != '\t') || ch > '~') return;
        }
        clean = clean.Trim();
        // The brand check runs on every line, whether tagged or not.
        if (Brand.IsMatch(clean)) IsIxriRia = true;
        Match m = TaggedLine.Match(clean);
        if (m.Success) {
            string tag = m.Groups["tag"].Value;
            string text = m.Groups["text"].Value;
            if (tag == "NVS") {
                if (ModelLine.IsMatch(text)) IsIxriRia = true;
                // Each recognised NVS failure line sets Error, and a later one replaces the
                // earlier text.
                if (text.StartsWith("DEVELOPMENT MODE:", StringComparison.Ordinal))
                    Error = "Development mode: factory serial is not set.";
                else if (text.StartsWith("Required device/serial is missing or invalid", StringComparison.Ordinal))
                    Error = "IxriRia serial number is missing or invalid.";
                else if (text.StartsWith("Required device/mac is missing or invalid", StringComparison.Ordinal))
                    Error = "IxriRia identity data is missing or invalid.";
                else if (text.StartsWith("Cannot open device namespace:", StringComparison.Ordinal))
                    Error = "Unable to read IxriRia identity data.";
                // The serial pattern is checked even when the same text set an error; candidate is
                // cleared again below while Error is set.
                Match sm = SerialLine.Match(text);
                if (sm.Success) candidate = sm.Groups["serial"].Value;
            } else if (tag == "BID" && text == "Stored MAC does not match the eFuse MAC") {
                Error = "Identity data does not match this IxriRia.";
            } else if (tag == "BTDM_INIT") {
                Match bm = BluetoothMacLine.Match(text);
                if (bm.Success) bluetoothCandidate = bm.Groups["mac"].Value.ToUpperInvariant();
            }
        }
        // Error is never cleared within a decoder, so after any error Serial stays null for that
        // decoder's life. Serial is published only once IsIxriRia is true, so a candidate seen
        // before the brand appears becomes visible at the end of the line that confirms it.
        if (Error != null) { Serial = null; candidate = null; }
        else if (IsIxriRia && candidate != null) { Serial = candidate; }
        // The MAC is not cleared by errors, so it can stay visible while Serial is null.
        if (IsIxriRia && bluetoothCandidate != null) BluetoothMac = bluetoothCandidate;
    }
}
}
