/*
 * Tests the form directly in-process and the built program as a Mono child process, with small
 * shell scripts put in place of wireguard.exe and schtasks.exe. Several tests read the shared
 * config file and the shared WireGuard extract path, and one changes PATH, so tests must not run
 * in parallel. Helper tests record whether a planted, unsigned wireguard.exe ever ran. LAN
 * classification is checked on fixed arp text in both the Windows and Unix formats.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GarlaLia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarlaLia.Tests
{
    public class GarlaLiaTests
    {
        /// <summary>
        /// The program's own assembly, run under mono by Run and used as an unsigned file for the
        /// signature check.
        /// </summary>
        static readonly string Exe = typeof(Program).Assembly.Location;
        /// <summary>
        /// Must match the path the form writes its config to.
        /// </summary>
        static readonly string Conf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SWEEPRVPN", "lanvaria0.conf");
        static readonly string ExtractedWg = Path.Combine(Path.GetDirectoryName(Conf), "wg_extract", "WireGuard", "wireguard.exe");

        static GarlaLiaTests()
        {
            // The program, and the helper the form starts, need the kernel32 stand-in under Mono.
            Environment.SetEnvironmentVariable("LD_PRELOAD", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/kernel32.so")));
        }

        static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // An unsigned wireguard.exe where the helper extracts WireGuard; it writes its arguments to the returned file if run.
        static string PlantUnsignedWireGuard(string dir)
        {
            string ran = Path.Combine(dir, "wg-ran.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(ExtractedWg));
            // The script appends its first argument to the returned file, so that file existing
            // means something ran it.
            File.WriteAllText(ExtractedWg, "#!/bin/sh\necho \"$1\" >> \"" + ran + "\"\n");
            // Needs the execute bit before anything can run it as a program.
            Process.Start("chmod", "+x \"" + ExtractedWg + "\"").WaitForExit();
            return ran;
        }

        static int Run(string args, string workDir)
        {
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = workDir };
            using (var p = Process.Start(psi))
            {
                // A 60-second limit keeps a hung child from blocking the run.
                Assert.True(p.WaitForExit(60000), "the program did not exit");
                return p.ExitCode;
            }
        }

        [Fact]
        public void ScreenshotSavesTheWindowAsPngAndExits()
        {
            string dir = TempDir(), png = Path.Combine(dir, "shot.png");
            Assert.Equal(0, Run("--screenshot \"" + png + "\" wifi", dir));
            // The first four bytes of any PNG file.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4).ToArray());
        }

        [Fact]
        public void MinimizedStartsWithNoWindowShown()
        {
            using (var form = new MainForm(null, "minimized", false))
            {
                form.Show();
                // Show goes through SetVisibleCore, which stays hidden while the "minimized" start
                // is in effect.
                Assert.False(form.Visible);
            }
        }

        [Fact]
        public void SelfTestEndsAtTheRefusedLicence()
        {
            string dir = TempDir(), json = Path.Combine(dir, "out.json");
            // Exit code 1 together with the JSON error is the expected result when the licence
            // server can't be reached.
            Assert.Equal(1, Run("--self-test \"" + json + "\"", dir));
            // Trims a byte-order mark in case the file starts with one.
            Assert.Equal("{\"ok\":false,\"error\":\"ActivateLicense failed.\"}", File.ReadAllText(json).Trim('\uFEFF'));
        }

        [Fact]
        public void ElevatedConnectWritesTheSwitchScriptNamingTheConfig()
        {
            string dir = TempDir(), conf = Path.Combine(dir, "test.conf");
            File.WriteAllText(conf, "[Peer]\r\nAllowedIPs = 0.0.0.0/0, 10.64.0.0/16\r\n");
            string ran = PlantUnsignedWireGuard(dir);
            try
            {
                Assert.Equal(0, Run("--elevated-connect \"" + conf + "\"", dir));
            }
            finally
            {
                // Removed even when the run fails, so later tests don't find the planted file.
                File.Delete(ExtractedWg);
            }
            // On Unix "C:\Program Files\WireGuard" is not a rooted path, so Path.Combine puts it
            // under dir as one folder name containing backslashes.
            string script = File.ReadAllText(Path.Combine(dir, @"C:\Program Files\WireGuard", "lanvaria_switch.cmd"));
            Assert.Contains("\"" + conf + "\"", script);
            Assert.False(File.Exists(ran), "the unsigned wireguard.exe ran");
        }

        [Fact]
        public void ElevatedDisconnectExitsZeroRunningNothingUnsigned()
        {
            string dir = TempDir(), ran = PlantUnsignedWireGuard(dir), runtime = Path.Combine(Path.GetDirectoryName(Conf), "runtime_v24");
            // Cleared first so the later check shows whether this run created the folder.
            if (Directory.Exists(runtime)) Directory.Delete(runtime, true);
            try
            {
                Assert.Equal(0, Run("--elevated-disconnect", dir));
            }
            finally
            {
                File.Delete(ExtractedWg);
            }
            Assert.False(File.Exists(ran), "the unsigned wireguard.exe ran");
            Assert.False(Directory.Exists(runtime), "the helper prepared the user-writable WebView2 folder");
        }

        [Fact]
        public void ConnectModeConnectsOnLoadThroughTheHelper()
        {
            using (var form = new MainForm(null, "connected", false))
            {
                form.Show();
                Assert.True(form.IsConnected);
                Assert.Contains("Endpoint = " + form.Servers[0].Ip + ":51820", File.ReadAllText(Conf));
            }
        }

        [Fact]
        public void BridgeSelectsAServerAndConnectsToIt()
        {
            // Self-test mode makes the connect succeed without tasks or helper.
            using (var form = new MainForm(null, null, true))
            {
                form.HandleWebMessage("{\"cmd\":\"selectServer\",\"arg\":\"JP-TYO-01\"}");
                // An unknown code must leave JP-TYO-01 selected.
                form.HandleWebMessage("{\"cmd\":\"selectServer\",\"arg\":\"XX-NONE-01\"}");
                string state = form.HandleWebMessage("{\"cmd\":\"toggleConnection\"}");
                Assert.Contains("\"Current\":\"JP-TYO-01\",\"Connected\":true", state);
                Assert.Contains("Endpoint = 203.0.113.20:51820", File.ReadAllText(Conf));
            }
        }

        [Fact]
        public void ConnectionAndKillSwitchRunTheirScheduledTasks()
        {
            string dir = TempDir(), ran = Path.Combine(dir, "ran.txt"), fake = Path.Combine(dir, "schtasks.exe");
            // Run as "/Run /TN name", so $3 is the task name; each call records the name and
            // prints SUCCESS, which RunTask looks for.
            File.WriteAllText(fake, "#!/bin/sh\necho \"$3\" >> \"" + ran + "\"\necho SUCCESS\n");
            Process.Start("chmod", "+x \"" + fake + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Puts the fake first on PATH so it is found before any other schtasks.exe.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                using (var form = new MainForm(null, null, false))
                {
                    form.HandleWebMessage("{\"cmd\":\"setKillSwitch\",\"arg\":true}");
                    form.HandleWebMessage("{\"cmd\":\"toggleConnection\"}");
                    Assert.True(form.IsConnected);
                    form.HandleWebMessage("{\"cmd\":\"selectServer\",\"arg\":\"DE-FRA-01\"}");
                    form.HandleWebMessage("{\"cmd\":\"toggleConnection\"}");
                    form.HandleWebMessage("{\"cmd\":\"setKillSwitch\",\"arg\":false}");
                    Assert.False(form.IsConnected);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            // Expected order: kill switch on while disconnected drops; connect switches then turns
            // it on; the server change switches again; disconnect runs Disconnect then drops;
            // turning the switch off runs Off.
            Assert.Equal(new[] { "SWEEPRVPN_KillSwitch_Drop", "SWEEPRVPN_Switch", "SWEEPRVPN_KillSwitch_On", "SWEEPRVPN_Switch",
                "SWEEPRVPN_Disconnect", "SWEEPRVPN_KillSwitch_Drop", "SWEEPRVPN_KillSwitch_Off" }, File.ReadAllLines(ran));
            Assert.Contains("Endpoint = 198.51.100.40:51820", File.ReadAllText(Conf));
        }

        [Fact]
        public void UnsignedFileFailsTheSignatureCheck()
        {
            // The test assembly's program carries no Authenticode signature, so the check must
            // return false.
            Assert.False(MainForm.IsValidWireGuardSignature(Exe));
        }

        [Fact]
        public void CompactWindowIs380x540AndBack()
        {
            using (var form = new MainForm(null, null, true))
            {
                var normal = form.Size;
                Assert.Contains("\"Compact\":true", form.HandleWebMessage("{\"cmd\":\"setCompact\",\"arg\":true}"));
                Assert.Equal(new System.Drawing.Size(380, 540), form.Size);
                form.HandleWebMessage("{\"cmd\":\"setCompact\",\"arg\":false}");
                // Turning compact off must restore the size saved before it was turned on.
                Assert.Equal(normal, form.Size);
            }
        }

        [Fact]
        public void LicenceIsRefusedWithAnEmptyFieldAndWithoutTheServer()
        {
            using (var form = new MainForm(null, null, true))
            {
                string state = form.HandleWebMessage("{\"cmd\":\"activateLicense\",\"arg\":{\"email\":\"\",\"code\":\"123456\"}}");
                Assert.Contains("\"Notice\":\"Enter your email and licence code.\"", state);
                // Not in the message path: the call goes to the licence URL, which must fail here
                // and leave Pro off.
                Assert.False(form.ActivateLicense("user@vpn.example", "123456"));
                Assert.False(form.IsPro);
            }
        }

        [Fact]
        public void WifiScanListsTheRouterThenThisComputer()
        {
            using (var form = new MainForm(null, null, true))
            {
                form.HandleWebMessage("{\"cmd\":\"runWifiScan\"}");
                var router = form.DiscoveredLanDevices[0];
                var self = form.DiscoveredLanDevices[1];
                Assert.True(router.IsRouter && router.Ip != null);
                Assert.True(self.IsSelf && self.Ip != null && self.Mac != null);
            }
        }

        [Fact]
        public void ArpEntriesAreClassifiedSkippedAndOrdered()
        {
            // Passed in reverse order to check that sorting, not input order, puts the router
            // first.
            var router = new LanDeviceEntry { Ip = "192.168.1.1", IsRouter = true, SortOrder = 0 };
            var self = new LanDeviceEntry { Ip = "192.168.1.5", IsSelf = true, SortOrder = 1 };
            string arp =
                "Interface: 192.168.1.5 --- 0x3\n" +
                "  192.168.1.20          00-03-93-11-22-33     dynamic\n" +
                "  192.168.1.1           aa-bb-cc-00-00-01     dynamic\n" +
                "? (192.168.1.30) at 04:03:12:aa:bb:cc [ether] on eth0\n" +
                "? (192.168.1.31) at 10:59:32:aa:bb:cc [ether] on eth0\n" +
                "? (192.168.1.32) at 02:11:22:33:44:55 [ether] on eth0\n" +
                "  192.168.1.255         ff-ff-ff-ff-ff-ff     static\n" +
                "  224.0.0.22            01-00-5e-00-00-16     static\n";
            var devices = MainForm.AddArpEntries(new System.Collections.Generic.List<LanDeviceEntry> { self, router }, arp);
            // Expected: router, self, then the camera, tracker and unknown in arp order, then the
            // Apple device last; the broadcast and multicast lines are dropped.
            Assert.Equal(new[] { "192.168.1.1", "192.168.1.5", "192.168.1.30", "192.168.1.31", "192.168.1.32", "192.168.1.20" }, devices.Select(d => d.Ip));
            Assert.Equal("AA-BB-CC-00-00-01", router.Mac);
            Assert.True(devices[2].CameraRisk && devices[2].Kind == "Security camera");
            Assert.True(devices[3].TrackerRisk && !devices[3].CameraRisk);
            Assert.True(devices[4].IntruderRisk);
            Assert.False(devices[5].CameraRisk || devices[5].TrackerRisk || devices[5].IntruderRisk);
        }
    }
}
