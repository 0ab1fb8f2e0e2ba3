/*
 * Runs the app's single window: a WebView2 page that posts {cmd, arg} messages, a tray icon, and
 * VPN state kept in this form. Each page message goes through HandleWebMessage, which changes
 * state and answers with the full state as JSON, and PostState sends that back to the page.
 * Connecting writes a WireGuard config, then runs a scheduled task or, failing that, this program
 * again elevated. Kill-switch tasks are chosen from the connection state at each change. The LAN
 * scan merges the adapter's gateway and own address with parsed arp output, classified by MAC
 * prefix. In self-test mode no task, helper or tray icon runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace GarlaLia
{
    /// <summary>
    /// The one window: the page app-ui.html in a WebView2 control, the tray icon, and the state the page shows.
    /// </summary>
    public class MainForm : Form
    {
        // Placeholders: the provider's gateway key and licence server are not known here.
        private const string GatewayPublicKey = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";
        private const string LicenseUrl = "https://vpn.example/api/license/activate";

        /// <summary>
        /// The tests build this same path on their own to read the config, so changing the folder
        /// or file name here also means changing it there.
        /// </summary>
        private static readonly string ConfPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SWEEPRVPN", "lanvaria0.conf");

        // One IPv4 address and a MAC written with '-' (Windows' arp) or ':' (net-tools' arp) on the same line.
        private static readonly Regex ArpLine = new Regex(@"(\d{1,3}(?:\.\d{1,3}){3})\)?\s+(?:at\s+)?([0-9a-f]{2}(?:[-:][0-9a-f]{2}){5})", RegexOptions.IgnoreCase);

        // MAC prefix, as in Debian's ieee-data oui.txt: vendor, kind, what the chip is, risk.
        private static readonly Dictionary<string, string[]> Vendors = new Dictionary<string, string[]>
        {
            { "00-03-93", new[] { "Apple", "Phone or computer", "An Apple network chip, as in an iPhone, iPad or Mac", "" } },
            { "20-DB-AB", new[] { "Samsung", "Phone or tablet", "A Samsung network chip, as in a Galaxy phone or tablet", "" } },
            { "00-12-F0", new[] { "Intel", "Computer", "An Intel Wi-Fi or network card, as in most laptops and PCs", "" } },
            { "04-03-12", new[] { "Hikvision", "Security camera", "A Hikvision chip: a camera that can film and stream video", "camera" } },
            { "08-ED-ED", new[] { "Dahua", "Security camera", "A Dahua chip: a camera that can film and stream video", "camera" } },
            { "2C-AA-8E", new[] { "Wyze", "Home camera", "A Wyze chip: a small indoor camera with a microphone", "camera" } },
            { "34-3E-A4", new[] { "Ring", "Doorbell camera", "A Ring chip: a doorbell or camera that records who comes by", "camera" } },
            { "08-3A-8D", new[] { "Espressif", "Smart-home gadget", "An Espressif Wi-Fi chip, the kind inside smart plugs, bulbs and sensors", "" } },
            { "10-5A-17", new[] { "Tuya", "Smart-home gadget", "A Tuya Wi-Fi module, the kind inside app-controlled plugs and lights", "" } },
            { "10-59-32", new[] { "Roku", "TV or streaming box", "A Roku chip: a streaming box or TV that reports what you watch", "tracker" } },
            { "00-71-47", new[] { "Amazon", "Echo, Fire TV or Kindle", "An Amazon chip: a speaker or TV stick that reports use and location", "tracker" } },
            { "00-1A-11", new[] { "Google", "Chromecast, Nest or Pixel", "A Google chip: a speaker, screen or phone that reports use and location", "tracker" } },
        };

        private readonly string screenshotPath;
        private readonly string tabMode;
        private readonly bool selfTest;
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private readonly WebView2 webView = new WebView2 { Dock = DockStyle.Fill };
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly ToolStripMenuItem trayConnect = new ToolStripMenuItem("Connect");
        /// <summary>
        /// Read by SetVisibleCore to block the window from appearing; only OpenWindow clears it.
        /// </summary>
        private bool startHidden;
        /// <summary>
        /// Size to return to when compact mode ends.
        /// </summary>
        private Size normalSize;
        /// <summary>
        /// Last message for the page, sent as Notice in every state and kept until a later command
        /// replaces it.
        /// </summary>
        private string notice = "";

        /// <summary>
        /// The first entry becomes CurrentServer at start-up.
        /// </summary>
        public List<ServerNode> Servers = new List<ServerNode>
        {
            new ServerNode("US-NYC-01", "United States", "New York", "Clear calls", "Fast streaming", "198.51.100.10"),
            new ServerNode("US-LAX-01", "United States", "Los Angeles", "Clear calls", "Fast streaming", "198.51.100.20"),
            new ServerNode("GB-LON-01", "United Kingdom", "London", "Clear calls", "Fast streaming", "198.51.100.30"),
            new ServerNode("DE-FRA-01", "Germany", "Frankfurt", "Clear calls", "Fast streaming", "198.51.100.40"),
            new ServerNode("NL-AMS-01", "Netherlands", "Amsterdam", "Clear calls", "Fast streaming", "198.51.100.50"),
            new ServerNode("SG-SIN-01", "Singapore", "Singapore", "Good calls", "Good streaming", "203.0.113.10"),
            new ServerNode("JP-TYO-01", "Japan", "Tokyo", "Good calls", "Good streaming", "203.0.113.20"),
            new ServerNode("AU-SYD-01", "Australia", "Sydney", "Calls may lag", "Good streaming", "203.0.113.30"),
        };
        public ServerNode CurrentServer;
        public List<LanDeviceEntry> DiscoveredLanDevices = new List<LanDeviceEntry>();
        public bool KillSwitch;
        public bool IsConnected { get; private set; }
        public bool IsCompact { get; private set; }
        public bool IsPro { get; private set; }

        public MainForm(string screenshotPath, string tabMode, bool selfTest)
        {
            this.screenshotPath = screenshotPath;
            this.tabMode = tabMode;
            this.selfTest = selfTest;
            // A "minimized" start keeps the form hidden even when Show is called, leaving only the
            // tray icon.
            startHidden = tabMode == "minimized";
            CurrentServer = Servers[0];
            Text = "GarlaLia";
            Icon = Program.LoadEmbeddedIcon();
            Size = normalSize = new Size(1000, 700);
            Controls.Add(webView);

            tray.Icon = Icon;
            tray.Text = "GarlaLia";
            tray.ContextMenuStrip = new ContextMenuStrip();
            tray.ContextMenuStrip.Items.Add("Open", null, (s, e) => OpenWindow());
            tray.ContextMenuStrip.Items.Add(trayConnect);
            tray.ContextMenuStrip.Items.Add("Exit", null, (s, e) => Close());
            // The tray has no page message to answer, so the new state is pushed to the page
            // directly.
            trayConnect.Click += (s, e) => { ToggleConnection(); PostState(StateJson()); };
            tray.DoubleClick += (s, e) => OpenWindow();
            // In self-test no tray icon is shown and OnLoad is never hooked, so the WebView2 stays
            // uninitialised and PostState does nothing.
            tray.Visible = !selfTest;
            FormClosed += (s, e) => tray.Dispose();
            if (!selfTest) Load += OnLoad;
        }

        protected override void SetVisibleCore(bool value)
        {
            // Any request to show is turned into hide while startHidden is true.
            base.SetVisibleCore(value && !startHidden);
        }

        private void OpenWindow()
        {
            startHidden = false;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private async void OnLoad(object sender, EventArgs e)
        {
            // Connects before the WebView2 starts, so a "connected" start connects even if the
            // page can't load.
            if (tabMode == "connected") ToggleConnection();
            try
            {
                await webView.EnsureCoreWebView2Async();
                // Each message's reply state goes straight back to the page, so the page redraws
                // from the answer to its own command.
                webView.CoreWebView2.WebMessageReceived += (s, a) => PostState(HandleWebMessage(a.WebMessageAsJson));
                webView.NavigateToString(Program.LoadEmbeddedTextResource("app-ui.html"));
            }
            catch (Exception ex)
            {
                webView.Visible = false;
                Controls.Add(new Label { Dock = DockStyle.Top, Height = 48, Text = "The page can't be shown: the WebView2 Runtime could not start (" + ex.GetType().Name + ": " + ex.Message + ")." });
                // The fallback label is captured too, since the page will never send "ready".
                if (screenshotPath != null) SaveScreenshotSoon();
            }
        }

        // Once the window has been drawn, saves it as PNG at screenshotPath and closes.
        private void SaveScreenshotSoon()
        {
            var timer = new Timer { Interval = 1500 };
            timer.Tick += (s, e) =>
            {
                // Disposed on the first tick, so the timer fires once. The 1.5 s delay gives the
                // window time to be drawn before it is copied from the screen.
                timer.Dispose();
                using (var bitmap = new Bitmap(Width, Height))
                {
                    using (var g = Graphics.FromImage(bitmap)) g.CopyFromScreen(Location, Point.Empty, Size);
                    bitmap.Save(screenshotPath, ImageFormat.Png);
                }
                Close();
            };
            timer.Start();
        }

        /// <summary>Runs one command the page posted as {cmd, arg} and returns the state object as JSON.</summary>
        internal string HandleWebMessage(string json)
        {
            var message = serializer.Deserialize<Dictionary<string, object>>(json);
            object arg = message.ContainsKey("arg") ? message["arg"] : null;
            // Commands not listed here change nothing but still get the current state back.
            switch (message["cmd"] as string)
            {
                case "ready":
                    if (screenshotPath != null) SaveScreenshotSoon();
                    break;
                case "selectServer":
                    SelectServer(arg as string);
                    // Built from CurrentServer after the lookup, so an unknown code names the
                    // server still selected.
                    notice = "Server: " + CurrentServer.Label + ", " + CurrentServer.City;
                    break;
                case "toggleConnection":
                    ToggleConnection();
                    break;
                case "setKillSwitch":
                    // Only a JSON true counts as on; any other value or a missing arg turns the
                    // switch off.
                    KillSwitch = true.Equals(arg);
                    // Off runs the Off task; on while connected runs the On task; on while
                    // disconnected runs the Drop task.
                    RunTask(!KillSwitch ? "SWEEPRVPN_KillSwitch_Off" : IsConnected ? "SWEEPRVPN_KillSwitch_On" : "SWEEPRVPN_KillSwitch_Drop");
                    notice = KillSwitch ? "Kill switch on: no traffic leaves outside the VPN." : "Kill switch off.";
                    break;
                case "setCompact":
                    SetCompactWindow(true.Equals(arg));
                    break;
                case "runWifiScan":
                    RunWifiScan();
                    notice = "Found " + DiscoveredLanDevices.Count + " devices on your network.";
                    break;
                case "activateLicense":
                    // Expects arg to be a JSON object with email and code fields.
                    var form = (Dictionary<string, object>)arg;
                    string email = form["email"] as string, code = form["code"] as string;
                    notice = string.IsNullOrEmpty(email) || string.IsNullOrEmpty(code) ? "Enter your email and licence code."
                        : ActivateLicense(email, code) ? "Pro is active. Thank you!" : "The licence could not be activated.";
                    break;
            }
            return StateJson();
        }

        private string StateJson()
        {
            // Property names become the JSON keys the page reads. The tests match "Current"
            // followed directly by "Connected", so their order is relied on.
            return serializer.Serialize(new
            {
                Servers,
                Current = CurrentServer.Code,
                Connected = IsConnected,
                KillSwitch,
                Compact = IsCompact,
                Pro = IsPro,
                Devices = DiscoveredLanDevices,
                View = tabMode,
                Notice = notice
            });
        }

        private void PostState(string stateJson)
        {
            // Null until EnsureCoreWebView2Async finishes, and always null in self-test.
            if (webView.CoreWebView2 != null) webView.CoreWebView2.PostWebMessageAsJson(stateJson);
        }

        public void SelectServer(string code)
        {
            var node = Servers.Find(s => s.Code == code);
            // An unknown code is ignored and the current server stays.
            if (node == null) return;
            CurrentServer = node;
            // While connected, the new server's config replaces the old file and the Switch task
            // reconnects. While disconnected the choice only takes effect at the next connect.
            if (IsConnected)
            {
                WriteConfig();
                RunTask("SWEEPRVPN_Switch");
            }
        }

        public void ToggleConnection()
        {
            if (!IsConnected)
            {
                // The helper gets the config path in quotes. Connection counts as made only when
                // the task or helper reports success.
                IsConnected = RunTaskOrHelper("SWEEPRVPN_Switch", "--elevated-connect \"" + WriteConfig() + "\"");
                if (IsConnected && KillSwitch) RunTask("SWEEPRVPN_KillSwitch_On");
                notice = IsConnected ? "Connected to " + CurrentServer.Label + ", " + CurrentServer.City + "." : "Could not connect.";
            }
            else
            {
                // The helper succeeding means disconnected, hence the negation.
                IsConnected = !RunTaskOrHelper("SWEEPRVPN_Disconnect", "--elevated-disconnect");
                // With the switch still on, the Drop task runs once disconnected.
                if (!IsConnected && KillSwitch) RunTask("SWEEPRVPN_KillSwitch_Drop");
                notice = IsConnected ? "Could not disconnect." : "Disconnected.";
            }
            trayConnect.Text = IsConnected ? "Disconnect" : "Connect";
        }

        // Writes the WireGuard config for CurrentServer where the elevated helper looks for it.
        private string WriteConfig()
        {
            // A fresh random private key on every write, so each connect or switch makes a new
            // one.
            var key = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfPath));
            File.WriteAllText(ConfPath,
                "[Interface]\r\n" +
                "PrivateKey = " + Convert.ToBase64String(key) + "\r\n" +
                "Address = 10.64." + (1 + key[0] % 254) + "." + (2 + key[1] % 253) + "/32\r\n" +
                "DNS = 10.64.0.1\r\n\r\n" +
                "[Peer]\r\n" +
                "PublicKey = " + GatewayPublicKey + "\r\n" +
                "Endpoint = " + CurrentServer.Ip + ":51820\r\n" +
                "AllowedIPs = 0.0.0.0/0, 10.64.0.0/16\r\n", new UTF8Encoding(false));
            return ConfPath;
        }

        // Runs a scheduled task the elevated helper created; true when schtasks says it ran.
        private bool RunTask(string name)
        {
            // Success is found by the text "SUCCESS" in the command's output; self-test never runs
            // a task.
            return !selfTest && Program.RunHelperCmd("schtasks.exe", "/Run /TN \"" + name + "\"").Contains("SUCCESS");
        }

        // Runs the task, else this program's elevated helper; true when either did its work.
        private bool RunTaskOrHelper(string task, string helperArgs)
        {
            // Self-test reports success with neither a task nor the helper.
            if (selfTest || RunTask(task)) return true;
            try
            {
                // Starts this same executable with the "runas" verb, which needs UseShellExecute,
                // and blocks the UI thread until it exits. A refused prompt or a failed start
                // lands in the catch and counts as failure.
                var psi = new ProcessStartInfo(typeof(Program).Assembly.Location, helperArgs) { Verb = "runas", UseShellExecute = true };
                using (var p = Process.Start(psi))
                {
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool IsValidWireGuardSignature(string path)
        {
            try
            {
                var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                // The signer's simple name must match exactly and its certificate chain must
                // verify. An unsigned file makes CreateFromSignedFile throw, which returns false.
                return signer.GetNameInfo(X509NameType.SimpleName, false) == "WireGuard LLC" && signer.Verify();
            }
            catch
            {
                return false;
            }
        }

        public void SetCompactWindow(bool on)
        {
            // Saves the size only on entering compact mode, so turning it on twice doesn't
            // overwrite the saved size with 380x540.
            if (on && !IsCompact) normalSize = Size;
            IsCompact = on;
            Size = on ? new Size(380, 540) : normalSize;
        }

        public void RunWifiScan()
        {
            var devices = new List<LanDeviceEntry>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                var props = nic.GetIPProperties();
                // Only IPv4 is used for both the address and the gateway.
                var address = props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                var gateway = props.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
                if (nic.OperationalStatus != OperationalStatus.Up || address == null || gateway == null) continue;
                devices.Add(new LanDeviceEntry { Name = "Router", Ip = gateway.Address.ToString(), Kind = "Router", IsRouter = true, SortOrder = 0 });
                devices.Add(new LanDeviceEntry
                {
                    Name = Environment.MachineName + " (this computer)", Ip = address.Address.ToString(), Kind = "This computer",
                    Mac = string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))), IsSelf = true, SortOrder = 1
                });
                // Stops after the first adapter that is up and has both. With none, the list holds
                // only arp entries.
                break;
            }
            // The router's MAC is filled in from arp output, since it starts with none.
            DiscoveredLanDevices = AddArpEntries(devices, Program.RunHelperCmd("arp", "-a"));
        }

        // Adds each device of arp's output, named by its MAC's maker, and returns the list in SortOrder.
        internal static List<LanDeviceEntry> AddArpEntries(List<LanDeviceEntry> devices, string arpOutput)
        {
            foreach (Match m in ArpLine.Matches(arpOutput))
            {
                string ip = m.Groups[1].Value, mac = m.Groups[2].Value.Replace(':', '-').ToUpperInvariant();
                // An odd first byte marks a group address: ff-ff-… (255) and 01-00-5e-… are
                // skipped, while 02-11-… (2) is kept.
                if ((Convert.ToByte(mac.Substring(0, 2), 16) & 1) == 1) continue; // broadcast or multicast group address
                var known = devices.Find(d => d.Ip == ip);
                if (known != null)
                {
                    // A device that already has a MAC, such as this computer, keeps it; the router
                    // gets the arp one.
                    known.Mac = known.Mac ?? mac;
                    continue;
                }
                string[] vendor;
                var device = Vendors.TryGetValue(mac.Substring(0, 8), out vendor)
                    ? new LanDeviceEntry { Name = vendor[0] + " device", Kind = vendor[1], ChipTranslation = vendor[2], CameraRisk = vendor[3] == "camera", TrackerRisk = vendor[3] == "tracker" }
                    : new LanDeviceEntry { Name = "Unknown device", Kind = "Unknown", ChipTranslation = "A chip whose maker is not known: if you don't recognise it, someone else may be on your network", IntruderRisk = true };
                device.Ip = ip;
                device.Mac = mac;
                // Sort order is router 0, this computer 1, risky devices 2, known harmless ones 3.
                // OrderBy keeps arp order within each group.
                device.SortOrder = device.CameraRisk || device.TrackerRisk || device.IntruderRisk ? 2 : 3;
                devices.Add(device);
            }
            return devices.OrderBy(d => d.SortOrder).ToList();
        }

        public bool ActivateLicense(string email, string code)
        {
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(code)) return false;
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // Sends {email, code} as JSON and reads the reply as a JSON object.
                    var answer = serializer.Deserialize<Dictionary<string, object>>(client.UploadString(LicenseUrl, serializer.Serialize(new { email, code })));
                    // Only a boolean true in "valid" activates Pro; the string "true" or a missing
                    // field does not.
                    IsPro = answer.ContainsKey("valid") && true.Equals(answer["valid"]);
                }
            }
            catch
            {
                // Any network or parse error clears Pro rather than keeping an earlier activation.
                IsPro = false;
            }
            return IsPro;
        }
    }
}
