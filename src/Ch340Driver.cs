using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace IxriRia.SerialReader {
/// <summary>The elevated helper's answer; its value is the helper's exit code.</summary>
enum DriverInstallResult { Success, NotNeeded, ExistingDevice, RebootRequired, Cancelled, Unsupported, Failed }

static class Ch340Driver {
    // The assembly's own file rather than Application.ExecutablePath, so the helper is this program
    // whichever process hosts the class.
    static string ExePath { get { return System.Reflection.Assembly.GetExecutingAssembly().Location; } }

    /// <summary>Runs this program again elevated with --install-ch340 and waits for its answer.</summary>
    internal static DriverInstallResult Install() {
        try {
            using (Process helper = Process.Start(new ProcessStartInfo(ExePath, "--install-ch340") { UseShellExecute = true, Verb = "runas" })) {
                helper.WaitForExit();
                return Enum.IsDefined(typeof(DriverInstallResult), helper.ExitCode) ? (DriverInstallResult)helper.ExitCode : DriverInstallResult.Failed;
            }
        }
        // 1223 (ERROR_CANCELLED) is what Windows gives when the UAC prompt is declined.
        catch (Win32Exception ex) { return ex.NativeErrorCode == 1223 ? DriverInstallResult.Cancelled : DriverInstallResult.Failed; }
    }

    /// <summary>The elevated process's work: checks the system and the device, then runs pnputil.</summary>
    internal static int RunElevatedHelper() {
        // Environment.OSVersion reports 6.2 on Windows 10 to a program without a compatibility
        // manifest, so the registry value that only Windows 10 and later hold decides.
        object major = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber", null);
        if (!(major is int) || (int)major < 10) return (int)DriverInstallResult.Unsupported;
        bool needsDriver = false; int presentCount = 0;
        using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB%VID_1A86%'"))
        using (System.Management.ManagementObjectCollection devices = searcher.Get()) {
            foreach (System.Management.ManagementObject rawDevice in devices) {
                using (System.Management.ManagementObject device = rawDevice) {
                    uint code = Convert.ToUInt32(device["ConfigManagerErrorCode"] ?? 0);
                    // Code 45 is a remembered device that is not connected, as in FindDevices.
                    if (code == 45) continue;
                    presentCount++;
                    if (code == 28 && Regex.IsMatch(Convert.ToString(device["PNPDeviceID"]), @"^USB\\VID_1A86&PID_7523(?:&|\\)", RegexOptions.IgnoreCase)) needsDriver = true;
                }
            }
        }
        if (!needsDriver) return (int)DriverInstallResult.NotNeeded;
        // Another CH340 / CH341 would get the same driver, so the install is left to the user.
        if (presentCount > 1) return (int)DriverInstallResult.ExistingDevice;
        string inf = Path.Combine(Path.GetDirectoryName(ExePath), "CH341SER", "CH341SER.INF");
        if (!File.Exists(inf)) return (int)DriverInstallResult.Failed;
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pnputil.exe"),
            "/add-driver \"" + inf + "\" /install") { UseShellExecute = false, CreateNoWindow = true };
        using (Process pnputil = Process.Start(start)) {
            pnputil.WaitForExit();
            // 3010 is ERROR_SUCCESS_REBOOT_REQUIRED.
            if (pnputil.ExitCode == 0) return (int)DriverInstallResult.Success;
            return (int)(pnputil.ExitCode == 3010 ? DriverInstallResult.RebootRequired : DriverInstallResult.Failed);
        }
    }
}
}
