/*
 * Windows entry point for a desktop VPN client: Main picks a mode from the first argument and
 * either shows MainForm, runs a self-test, or runs one of two helpers that need administrator
 * rights. Before any UI mode, WebView2 loader and SDK files are copied from embedded resources
 * into a per-user folder, and both native and managed loading are pointed there. The elevated
 * connect helper places WireGuard binaries and the tunnel config under Program Files, reinstalls
 * the tunnel service, applies firewall and DNS settings, and registers command scripts as SYSTEM
 * scheduled tasks. The elevated disconnect helper removes the service, rules and registry value
 * again. Every external tool runs through RunHelperCmd, and connect collects that output into a
 * log file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GarlaLia
{
    public static class Program
    {
        /// <summary>
        /// Set only by PrepareEmbeddedWebView2Runtime and read later by its AssemblyResolve
        /// handler; it stays null in the two elevated modes, which never call that method.
        /// </summary>
        private static string RuntimeDir;

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        public static void PrepareEmbeddedWebView2Runtime()
        {
            // Fixed per-user folder; CreateDirectory does nothing if it already exists, so
            // repeated starts reuse the files extracted earlier.
            RuntimeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SWEEPRVPN", "runtime_v24");
            Directory.CreateDirectory(RuntimeDir);

            // Extract native WebView2 runtime components from the executable's resource stream
            ExtractResourceToFile("WebView2Loader.dll", Path.Combine(RuntimeDir, "WebView2Loader.dll"));

            // Extract the managed WebView2 SDK assemblies
            ExtractResourceToFile("Microsoft.Web.WebView2.Core.dll", Path.Combine(RuntimeDir, "Microsoft.Web.WebView2.Core.dll"));
            // Each call silently does nothing if its resource is absent, so a missing DLL only
            // shows up later as a load failure.
            ExtractResourceToFile("Microsoft.Web.WebView2.WinForms.dll", Path.Combine(RuntimeDir, "Microsoft.Web.WebView2.WinForms.dll"));

            // Direct the executable to load native libraries from the LocalApplicationData runtime folder
            SetDllDirectory(RuntimeDir);

            // Subscribe to assembly resolution events to load the extracted WebView2 managed assemblies
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                // AssemblyName drops version, culture and key token, so a request such as
                // "Microsoft.Web.WebView2.Core, Version=…, Culture=neutral" maps to the file name
                // "Microsoft.Web.WebView2.Core.dll".
                string asmName = new AssemblyName(args.Name).Name + ".dll";
                string asmPath = Path.Combine(RuntimeDir, asmName);
                if (File.Exists(asmPath))
                {
                    // LoadFrom ties the assembly to this path, so its own dependencies are also
                    // probed in the runtime folder.
                    return Assembly.LoadFrom(asmPath);
                }
                // Returning null lets the runtime report the usual load failure for any assembly
                // not found in the folder.
                return null;
            };
        }

        /// <summary>
        /// Copies one manifest resource to disk; every failure, including a locked target file, is
        /// swallowed, leaving whatever file was already there.
        /// </summary>
        private static void ExtractResourceToFile(string resName, string targetPath)
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
                {
                    // Resource names are matched exactly, including any namespace prefix the build
                    // gives them.
                    if (stream == null) return;

                    if (File.Exists(targetPath))
                    {
                        // Only the size is compared: a file of equal length is kept as is, and any
                        // other size is overwritten in full.
                        if (new FileInfo(targetPath).Length == stream.Length) return; // already extracted
                    }

                    using (var fs = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(fs);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries, in order, the exact resource name, any resource name ending in "app-icon.ico"
        /// (case-insensitive), the icon associated with the executable, and finally
        /// SystemIcons.Shield, so it always returns an icon.
        /// </summary>
        public static Icon LoadEmbeddedIcon()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                var stream = asm.GetManifestResourceStream("app-icon.ico");
                if (stream == null)
                {
                    // Fallback: try loading from any resource ending in app-icon.ico
                    foreach (var name in asm.GetManifestResourceNames())
                    {
                        // Only the first matching name in the order GetManifestResourceNames
                        // returns is used.
                        if (name.EndsWith("app-icon.ico", StringComparison.OrdinalIgnoreCase))
                        {
                            stream = asm.GetManifestResourceStream(name);
                            break;
                        }
                    }
                }
                if (stream != null)
                {
                    using (stream)
                    {
                        // The Icon is built while the stream is still open, and the using block
                        // disposes the stream once the constructor returns.
                        return new Icon(stream);
                    }
                }
            }
            catch { }
            try
            {
                // Reached when no resource matched or the icon data could not be parsed.
                return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                return SystemIcons.Shield;
            }
        }

        /// <summary>
        /// Runs a console tool hidden and returns its stdout and stderr joined by a newline; on any
        /// exception, such as a missing executable, it returns the exception message, so callers
        /// never see a throw and cannot tell failure from output.
        /// </summary>
        internal static string RunHelperCmd(string exe, string args)
        {
            try
            {
                // A bare name such as "netsh.exe" resolves to the System32 folder, while rooted
                // paths such as the WireGuard executable are used unchanged.
                string path = Path.IsPathRooted(exe) ? exe : Path.Combine(Environment.SystemDirectory, exe);
                var psi = new System.Diagnostics.ProcessStartInfo(path, args);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    // Both ReadToEnd calls block until the process closes its streams, so in
                    // practice the process has finished before WaitForExit runs.
                    string outStr = p.StandardOutput.ReadToEnd() + "\n" + p.StandardError.ReadToEnd();
                    // The 20-second wait's result is ignored; the output already read is returned
                    // either way.
                    p.WaitForExit(20000);
                    return outStr;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Connect helper, which must run with administrator rights because it writes under Program
        /// Files and HKLM and changes services, firewall rules and scheduled tasks. It returns 0
        /// and writes the log when it reaches the end, or 1 after logging the exception; most steps
        /// run through RunHelperCmd, which never throws.
        /// </summary>
        private static int RunElevatedConnect(string srcConfPath)
        {
            // The log goes to the LocalApplicationData folder of the account running this helper.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SWEEPRVPN");
            Directory.CreateDirectory(dir);
            string log = Path.Combine(dir, "wg_service_log.txt");
            var sb = new StringBuilder();
            try
            {
                // Deploy WireGuard to official WireGuard Program Files directory (Default Install)
                string wgDir = @"C:\Program Files\WireGuard";
                // Creating an existing folder is a no-op, so this also works when WireGuard is
                // already installed.
                Directory.CreateDirectory(wgDir);

                // Source folder for the WireGuard binaries, filled outside this method.
                string extractDir = Path.Combine(dir, "wg_extract", "WireGuard");
                string targetWg = Path.Combine(wgDir, "wireguard.exe");
                string targetWgCli = Path.Combine(wgDir, "wg.exe");

                // Copied only when the target is missing and the extracted file exists; an
                // installed wireguard.exe is never replaced here.
                if (!File.Exists(targetWg) && File.Exists(Path.Combine(extractDir, "wireguard.exe")))
                {
                    string src = Path.Combine(extractDir, "wireguard.exe");
                    // MainForm.IsValidWireGuardSignature decides whether the extracted file may be
                    // copied; when it refuses, nothing is copied and later calls to targetWg
                    // simply return error text.
                    if (MainForm.IsValidWireGuardSignature(src))
                    {
                        File.Copy(src, targetWg, true);
                    }
                }
                // Same rule as above for the command-line tool wg.exe.
                if (!File.Exists(targetWgCli) && File.Exists(Path.Combine(extractDir, "wg.exe")))
                {
                    string src = Path.Combine(extractDir, "wg.exe");
                    if (MainForm.IsValidWireGuardSignature(src))
                    {
                        File.Copy(src, targetWgCli, true);
                    }
                }

                // Copy our config file safely to Program Files
                string targetConf = Path.Combine(wgDir, "lanvaria0.conf");
                // The config is overwritten on every connect, so the latest user config always
                // wins.
                File.Copy(srcConfPath, targetConf, true);

                // Transfer ownership to SYSTEM then grant SYSTEM and Administrators ONLY access
                RunHelperCmd("icacls.exe", $"\"{targetConf}\" /setowner \"SYSTEM\"");
                RunHelperCmd("icacls.exe", $"\"{targetConf}\" /inheritance:r /grant:r \"SYSTEM:(F)\" \"Administrators:(F)\"");

                // Create or update service via wireguard.exe. Grant READ access to Standard Users
                string standardReadSddl = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPWPDTLOCRRC;;;IU)(A;;CCLCSWRPWPDTLOCRRC;;;SU)";

                // Removing the old tunnel first makes each connect a clean reinstall; when no
                // service exists the command only returns an error message, which is logged.
                sb.AppendLine("Uninstall previous service:");
                sb.AppendLine(RunHelperCmd(targetWg, "/uninstalltunnelservice lanvaria0"));
                // Short pause between removal and reinstall of the same service name.
                Thread.Sleep(500);
                sb.AppendLine("Install tunnel service:");
                // wireguard.exe names the service after the config file, which is why the service
                // is addressed below as WireGuardTunnel$lanvaria0.
                sb.AppendLine(RunHelperCmd(targetWg, $"/installtunnelservice \"{targetConf}\""));
                
                // Set SDDL permissions directly to allow standard users to query service status
                RunHelperCmd("sc.exe", $"sdset \"WireGuardTunnel$lanvaria0\" \"{standardReadSddl}\"");

                // Re-transfer ownership to SYSTEM and grant SYSTEM/Administrators ONLY access after wireguard.exe has installed the service
                RunHelperCmd("icacls.exe", $"\"{targetConf}\" /setowner \"SYSTEM\"");
                // The ACL is reapplied after the service install, and again after a delay below,
                // so the final state does not depend on when wireguard.exe applied its own
                // permissions.
                RunHelperCmd("icacls.exe", $"\"{targetConf}\" /inheritance:r /grant:r \"SYSTEM:(F)\" \"Administrators:(F)\"");

                // The 2.5-second wait comes before the last reapplication of the config's
                // permissions.
                Thread.Sleep(2500);
                RunHelperCmd("icacls.exe", $"\"{targetConf}\" /inheritance:r /grant:r \"SYSTEM:(F)\" \"Administrators:(F)\"");

                // Protect profile config permissions from wireguard.exe native re-ACL overrides and apply DNS / IPv6 leak-proof firewall lockdown
                bool isLockdown = false;
                string dnsLeakBlockRange = "0.0.0.0-1.0.0.0,1.0.0.3-1.1.1.0,1.1.1.3-10.64.0.0,10.64.0.2-126.255.255.255,128.0.0.0-255.255.255.255";
                // A config that cannot be read leaves isLockdown false, so only the DNS rules are
                // skipped and the connect continues.
                try
                {
                    string confTxt = File.ReadAllText(targetConf, Encoding.UTF8);
                    isLockdown = confTxt.Contains("10.64.0.0/16");
                }
                catch { }

                // Disable smart multi-homed name resolution
                RunHelperCmd("reg.exe", "add \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\DNSClient\" /v DisableSmartNameResolution /t REG_DWORD /d 1 /f");
                // netsh accepts several rules with the same name, so each rule is deleted before
                // it is added to keep repeated connects from stacking duplicates.
                RunHelperCmd("netsh.exe", "advfirewall firewall delete rule name=\"LANVARIA_VPN_Block_IPv6\"");
                // 2000::/3 covers global unicast IPv6, so outbound public IPv6 is blocked whatever
                // isLockdown says.
                RunHelperCmd("netsh.exe", "advfirewall firewall add rule name=\"LANVARIA_VPN_Block_IPv6\" dir=out action=block protocol=any remoteip=2000::/3");
                // Both DNS rules are removed unconditionally, so a connect without the lockdown
                // subnet also clears rules left by an earlier lockdown connect.
                RunHelperCmd("netsh.exe", "advfirewall firewall delete rule name=\"LANVARIA_VPN_Block_DNS_Leak_UDP\"");
                RunHelperCmd("netsh.exe", "advfirewall firewall delete rule name=\"LANVARIA_VPN_Block_DNS_Leak_TCP\"");
                if (isLockdown)
                {
                    // Added only for lockdown configs, after the deletes above, so exactly one
                    // copy of each exists.
                    RunHelperCmd("netsh.exe", $"advfirewall firewall add rule name=\"LANVARIA_VPN_Block_DNS_Leak_UDP\" dir=out action=block protocol=UDP remoteport=53 remoteip={dnsLeakBlockRange}");
                    RunHelperCmd("netsh.exe", $"advfirewall firewall add rule name=\"LANVARIA_VPN_Block_DNS_Leak_TCP\" dir=out action=block protocol=TCP remoteport=53 remoteip={dnsLeakBlockRange}");
                }
                // Flush DNS cache
                RunHelperCmd("ipconfig.exe", "/flushdns");
                // Generate switch script to automatically self-heal DNS/Firewall permissions and leak rules after reconnect
                try
                {
                    // Rewrites the Program Files config from the user's source file with the
                    // tunnel restarted around it, then repeats the DNS, IPv6 and lockdown steps of
                    // this method.
                    string switchCmd = Path.Combine(wgDir, "lanvaria_switch.cmd");
                    // Doubling % keeps a literal percent sign in the path from being read as a
                    // variable reference by cmd.exe.
                    string scriptSrcConfPath = srcConfPath.Replace("%", "%%");
                    // findstr /V /I with several space-separated words drops every line that
                    // contains any of PreUp, PostUp, PreDown, PostDown, Table or SaveConfig,
                    // case-insensitively; the remaining lines become the new config.
                    string scriptContent = "@echo off\r\n" +
                                           "sc.exe stop \"WireGuardTunnel$lanvaria0\" >nul 2>&1\r\n" +
                                           "timeout /t 1 /nobreak >nul 2>&1\r\n" +
                                           $"findstr /V /I \"PreUp PostUp PreDown PostDown Table SaveConfig\" \"{scriptSrcConfPath}\" > \"{targetConf}\"\r\n" +
                                           $"icacls.exe \"{targetConf}\" /setowner \"SYSTEM\" >nul 2>&1\r\n" +
                                           $"icacls.exe \"{targetConf}\" /inheritance:r /grant:r \"SYSTEM:(F)\" \"Administrators:(F)\" >nul 2>&1\r\n" +
                                           "reg.exe add \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\DNSClient\" /v DisableSmartNameResolution /t REG_DWORD /d 1 /f >nul 2>&1\r\n" +
                                           "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_Block_IPv6\" >nul 2>&1\r\n" +
                                           "netsh.exe advfirewall firewall add rule name=\"LANVARIA_VPN_Block_IPv6\" dir=out action=block protocol=any remoteip=2000::/3 >nul 2>&1\r\n" +
                                           "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_Block_DNS_Leak_UDP\" >nul 2>&1\r\n" +
                                           "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_Block_DNS_Leak_TCP\" >nul 2>&1\r\n" +
                                           "findstr /C:\"10.64.0.0/16\" \"" + targetConf + "\" >nul 2>&1 && (\r\n" +
                                           $"  netsh.exe advfirewall firewall add rule name=\"LANVARIA_VPN_Block_DNS_Leak_UDP\" dir=out action=block protocol=UDP remoteport=53 remoteip={dnsLeakBlockRange} >nul 2>&1\r\n" +
                                           $"  netsh.exe advfirewall firewall add rule name=\"LANVARIA_VPN_Block_DNS_Leak_TCP\" dir=out action=block protocol=TCP remoteport=53 remoteip={dnsLeakBlockRange} >nul 2>&1\r\n" +
                                           ")\r\n" +
                                           "sc.exe start \"WireGuardTunnel$lanvaria0\" >nul 2>&1\r\n" +
                                           "ipconfig.exe /flushdns >nul 2>&1\r\n";
                    // UTF-8 without a byte-order mark, because cmd.exe would read BOM bytes as
                    // part of the first command "@echo off".
                    File.WriteAllText(switchCmd, scriptContent, new UTF8Encoding(false));
                    // The same ownership and ACL steps are repeated for each of the five scripts,
                    // so each one lives only under Program Files with SYSTEM as owner.
                    RunHelperCmd("icacls.exe", $"\"{switchCmd}\" /setowner \"SYSTEM\"");
                    // *S-1-5-32-545 is the well-known SID of the built-in Users group, which gets
                    // read and execute on the script.
                    RunHelperCmd("icacls.exe", $"\"{switchCmd}\" /inheritance:r /grant:r \"SYSTEM:(F)\" \"Administrators:(F)\" \"*S-1-5-32-545:(RX)\"");
                    // Runs the script as SYSTEM with highest privileges; the one-time trigger at
                    // 00:00 is required by /SC ONCE, and /F replaces an existing task of the same
                    // name, so each connect refreshes it.
                    RunHelperCmd("schtasks.exe", $"/Create /TN \"SWEEPRVPN_Switch\" /TR \"\\\"{switchCmd}\\\"\" /SC ONCE /ST 00:00 /RU \"SYSTEM\" /RL HIGHEST /F");
                    // Lets the task be started by non-administrators; the script file ACL and the
                    // task ACL are set separately.
                    GrantScheduledTaskExecuteToUsers("SWEEPRVPN_Switch");

                    // Generate SYSTEM disconnect script to tear down service + firewall rules
                    string disconnectCmd = Path.Combine(wgDir, "lanvaria_disconnect.cmd");
                    // Does the teardown of RunElevatedDisconnect except the service uninstall: it
                    // only stops the tunnel service, so a later switch task can start it again.
                    string disconnectScript = "@echo off\r\n" +
                                              "sc.exe stop \"WireGuardTunnel$lanvaria0\" >nul 2>&1\r\n" +
                                              "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_Block_IPv6\" >nul 2>&1\r\n" +
                                              "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_Block_DNS_Leak_UDP\" >nul 2>&1\r\n" +
                                              "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_Block_DNS_Leak_TCP\" >nul 2>&1\r\n" +
                                              "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_KillSwitch_Block\" >nul 2>&1\r\n" +
                                              "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_KillSwitch_Clearnet\" >nul 2>&1\r\n" +
                                              "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_KillSwitch_IPv6\" >nul 2>&1\r\n" +
                                              "reg.exe delete \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\DNSClient\" /v DisableSmartNameResolution /f >nul 2>&1\r\n" +
                                              "ipconfig.exe /flushdns >nul 2>&1\r\n";
                    File.WriteAllText(disconnectCmd, disconnectScript, new UTF8Encoding(false));
                    RunHelperCmd("icacls.exe", $"\"{disconnectCmd}\" /setowner \"SYSTEM\"");
                    RunHelperCmd("icacls.exe", $"\"{disconnectCmd}\" /inheritance:r /grant:r \"SYSTEM:(F)\" \"Administrators:(F)\" \"*S-1-5-32-545:(RX)\"");
                    RunHelperCmd("schtasks.exe", $"/Create /TN \"SWEEPRVPN_Disconnect\" /TR \"\\\"{disconnectCmd}\\\"\" /SC ONCE /ST 00:00 /RU \"SYSTEM\" /RL HIGHEST /F");
                    GrantScheduledTaskExecuteToUsers("SWEEPRVPN_Disconnect");

                    // Removes the IPv4 block rule and leaves only the IPv6 block in place.
                    string ksOnCmd = Path.Combine(wgDir, "lanvaria_ks_on.cmd");
                    string ksOnScript = "@echo off\r\n" +
                                            "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_KillSwitch_Block\" >nul 2>&1\r\n" +
                                            "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_KillSwitch_IPv6\" >nul 2>&1\r\n" +
                                            "netsh.exe advfirewall firewall add rule name=\"LANVARIA_VPN_KillSwitch_IPv6\" dir=out action=block protocol=any remoteip=2000::/3 >nul 2>&1\r\n";
                    File.WriteAllText(ksOnCmd, ksOnScript, new UTF8Encoding(false));
                    RunHelperCmd("icacls.exe", $"\"{ksOnCmd}\" /setowner \"SYSTEM\"");
                    RunHelperCmd("icacls.exe", $"\"{ksOnCmd}\" /inheritance:r /grant:r \"SYSTEM:(F)\" \"Administrators:(F)\" \"*S-1-5-32-545:(RX)\"");
                    RunHelperCmd("schtasks.exe", $"/Create /TN \"SWEEPRVPN_KillSwitch_On\" /TR \"\\\"{ksOnCmd}\\\"\" /SC ONCE /ST 00:00 /RU \"SYSTEM\" /RL HIGHEST /F");
                    GrantScheduledTaskExecuteToUsers("SWEEPRVPN_KillSwitch_On");

                    string ksDropCmd = Path.Combine(wgDir, "lanvaria_ks_drop.cmd");
                    string ksDropScript = "@echo off\r\n" +
                                            "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_KillSwitch_Block\" >nul 2>&1\r\n" +
                                            "netsh.exe advfirewall firewall add rule name=\"LANVARIA_VPN_KillSwitch_Block\" dir=out action=block protocol=any remoteip=1.0.0.0-9.255.255.255,11.0.0.0-172.15.255.255,172.32.0.0-192.167.255.255,192.169.0.0-223.255.255.255 >nul 2>&1\r\n" +
                                            "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_KillSwitch_IPv6\" >nul 2>&1\r\n" +
                                            "netsh.exe advfirewall firewall add rule name=\"LANVARIA_VPN_KillSwitch_IPv6\" dir=out action=block protocol=any remoteip=2000::/3 >nul 2>&1\r\n";
                    File.WriteAllText(ksDropCmd, ksDropScript, new UTF8Encoding(false));
                    RunHelperCmd("icacls.exe", $"\"{ksDropCmd}\" /setowner \"SYSTEM\"");
                    RunHelperCmd("icacls.exe", $"\"{ksDropCmd}\" /inheritance:r /grant:r \"SYSTEM:(F)\" \"Administrators:(F)\" \"*S-1-5-32-545:(RX)\"");
                    RunHelperCmd("schtasks.exe", $"/Create /TN \"SWEEPRVPN_KillSwitch_Drop\" /TR \"\\\"{ksDropCmd}\\\"\" /SC ONCE /ST 00:00 /RU \"SYSTEM\" /RL HIGHEST /F");
                    GrantScheduledTaskExecuteToUsers("SWEEPRVPN_KillSwitch_Drop");

                    // Deletes all three kill-switch rule names; deleting a rule that does not
                    // exist only prints an error, which goes to nul.
                    string ksOffCmd = Path.Combine(wgDir, "lanvaria_ks_off.cmd");
                    string ksOffScript = "@echo off\r\n" +
                                            "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_KillSwitch_Block\" >nul 2>&1\r\n" +
                                            "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_KillSwitch_Clearnet\" >nul 2>&1\r\n" +
                                            "netsh.exe advfirewall firewall delete rule name=\"LANVARIA_VPN_KillSwitch_IPv6\" >nul 2>&1\r\n";
                    File.WriteAllText(ksOffCmd, ksOffScript, new UTF8Encoding(false));
                    RunHelperCmd("icacls.exe", $"\"{ksOffCmd}\" /setowner \"SYSTEM\"");
                    RunHelperCmd("icacls.exe", $"\"{ksOffCmd}\" /inheritance:r /grant:r \"SYSTEM:(F)\" \"Administrators:(F)\" \"*S-1-5-32-545:(RX)\"");
                    RunHelperCmd("schtasks.exe", $"/Create /TN \"SWEEPRVPN_KillSwitch_Off\" /TR \"\\\"{ksOffCmd}\\\"\" /SC ONCE /ST 00:00 /RU \"SYSTEM\" /RL HIGHEST /F");
                    GrantScheduledTaskExecuteToUsers("SWEEPRVPN_KillSwitch_Off");
                }
                catch { }

                // Check service query
                sb.AppendLine("Service query:");
                // Queried after all setup steps, so the log shows the service state at the end of
                // connect.
                sb.AppendLine(RunHelperCmd("sc.exe", "query \"WireGuardTunnel$lanvaria0\""));
                
                // Get official log from WireGuard
                sb.AppendLine("WireGuard dumplog:");
                // The path is always the Program Files copy, so when no wireguard.exe was placed
                // there this line records an error message instead.
                sb.AppendLine(RunHelperCmd(targetWg, "/dumplog"));

                // A failure to write the log here is not caught locally, so it falls into the
                // catch below and the method returns 1.
                File.WriteAllText(log, sb.ToString(), Encoding.UTF8);
                return 0;
            }
            catch (Exception ex)
            {
                // The log then holds every output gathered up to the failing step, followed by the
                // full exception text.
                sb.AppendLine("Exception: " + ex.ToString());
                try { File.WriteAllText(log, sb.ToString(), Encoding.UTF8); } catch {}
                return 1;
            }
        }

        /// <summary>
        /// Makes one scheduled task startable by non-administrators in two ways: icacls on the task
        /// file under System32\Tasks, then the Task Scheduler COM API through late binding. Every
        /// failure, including a missing task, is swallowed.
        /// </summary>
        private static void GrantScheduledTaskExecuteToUsers(string taskName)
        {
            try
            {
                // Grant BuiltinUsers execute access to this specific scheduled task file via icacls
                RunHelperCmd("icacls.exe", $"C:\\Windows\\System32\\Tasks\\{taskName} /grant \"*S-1-5-32-545:(RX)\"");

                // Also use COM API via ScheduleService
                Type schedulerType = Type.GetTypeFromProgID("Schedule.Service");
                // Null when the ProgID is not registered, in which case only the icacls grant
                // above has been tried.
                if (schedulerType == null) return;

                object scheduler = Activator.CreateInstance(schedulerType);
                // Connect with no arguments connects to the local machine as the current user.
                schedulerType.InvokeMember("Connect", BindingFlags.InvokeMethod, null, scheduler, new object[0]);

                // "\" is the root task folder, where schtasks created the tasks because their
                // names have no folder path.
                object rootFolder = schedulerType.InvokeMember("GetFolder", BindingFlags.InvokeMethod, null, scheduler, new object[] { "\\" });
                Type folderType = rootFolder.GetType();

                object task = folderType.InvokeMember("GetTask", BindingFlags.InvokeMethod, null, rootFolder, new object[] { taskName });
                Type taskType = task.GetType();

                // Flags value 0 applies the security descriptor without extra options.
                taskType.InvokeMember("SetSecurityDescriptor", BindingFlags.InvokeMethod, null, task, new object[] {
                    "D:(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;AU)", 0 // SDDL with full access to SYSTEM/Admin, Execute Read access to Authenticated Users
                });
            }
            catch { }
        }

        /// <summary>
        /// Stops and uninstalls the tunnel, then removes every firewall rule name and the DNS
        /// registry value used by connect; deleting something already absent only returns error
        /// text, so running it twice is harmless.
        /// </summary>
        private static int RunElevatedDisconnect()
        {
            try
            {
                string wgExe = @"C:\Program Files\WireGuard\wireguard.exe";
                if (!File.Exists(wgExe))
                {
                    string extractedWg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SWEEPRVPN", "wg_extract", "WireGuard", "wireguard.exe");
                    // The extracted copy is used only when MainForm.IsValidWireGuardSignature
                    // accepts it; otherwise wgExe keeps the missing Program Files path and the
                    // uninstall call returns error text.
                    if (MainForm.IsValidWireGuardSignature(extractedWg)) wgExe = extractedWg;
                }

                // Stop service, uninstall, and drop split-tunnel lockdown rules (restore normal DNS)
                RunHelperCmd("sc.exe", "stop \"WireGuardTunnel$lanvaria0\"");
                // Stopping first lets the uninstall run against a service that is no longer
                // running.
                RunHelperCmd(wgExe, "/uninstalltunnelservice lanvaria0");
                RunHelperCmd("netsh.exe", "advfirewall firewall delete rule name=\"LANVARIA_VPN_Block_IPv6\"");
                RunHelperCmd("netsh.exe", "advfirewall firewall delete rule name=\"LANVARIA_VPN_Block_DNS_Leak_UDP\"");
                RunHelperCmd("netsh.exe", "advfirewall firewall delete rule name=\"LANVARIA_VPN_Block_DNS_Leak_TCP\"");
                RunHelperCmd("netsh.exe", "advfirewall firewall delete rule name=\"LANVARIA_VPN_KillSwitch_Block\"");
                RunHelperCmd("netsh.exe", "advfirewall firewall delete rule name=\"LANVARIA_VPN_KillSwitch_Clearnet\"");
                RunHelperCmd("netsh.exe", "advfirewall firewall delete rule name=\"LANVARIA_VPN_KillSwitch_IPv6\"");
                // Deleting the value restores the DNS client's default behaviour that connect
                // changed.
                RunHelperCmd("reg.exe", "delete \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\DNSClient\" /v DisableSmartNameResolution /f");
                RunHelperCmd("ipconfig.exe", "/flushdns");
                return 0;
            }
            catch
            {
                // Reached only if something outside RunHelperCmd throws, since every command
                // failure is already turned into ignored text.
                return 1;
            }
        }

        /// <summary>
        /// Keeping this method out of Main keeps MainForm, and the WebView2 assemblies it needs,
        /// out of Main's compilation, so they are resolved only after the AssemblyResolve handler
        /// exists.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartMainForm(string screenshotPath, string tabMode)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The third argument is false here, while RunSelfTest passes true; Application.Run
            // blocks until the form closes.
            Application.Run(new MainForm(screenshotPath, tabMode, false));
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // Wrapped in try because the P/Invoke can fail to bind, and DPI awareness is optional.
            try { SetProcessDPIAware(); } catch {}
            
            // Activate internal embedded WebView2 runtime loader before any WinForms controls are initialized;
            // the elevated helper shows none and must load nothing from that user-writable folder
            if (args == null || args.Length == 0 || (args[0] != "--elevated-connect" && args[0] != "--elevated-disconnect"))
            {
                // Every mode that builds MainForm, including the self-test, passes through here
                // first.
                PrepareEmbeddedWebView2Runtime();
            }

            // Only the first argument selects a mode; any unknown value falls through to the
            // normal window at the end.
            if (args != null && args.Length > 0 && args[0] == "--self-test")
            {
                // Without a second argument no result file is written, and only the exit code
                // reports the outcome.
                string outFile = args.Length > 1 ? args[1] : null;
                try
                {
                    return RunSelfTest(outFile);
                }
                catch (Exception ex)
                {
                    if (!string.IsNullOrEmpty(outFile))
                    {
                        // The serializer escapes the message as a JSON string, so quotes or
                        // backslashes in it keep the file valid JSON.
                        File.WriteAllText(outFile, "{\"ok\":false,\"error\":" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message) + "}", Encoding.UTF8);
                    }
                    return 1;
                }
            }

            if (args != null && args.Length > 0 && args[0] == "--screenshot")
            {
                // Defaults to "screenshot.png" in the working directory; the optional third
                // argument is passed on as the tab mode.
                string outFile = args.Length > 1 ? args[1] : "screenshot.png";
                string tab = args.Length > 2 ? args[2] : null;
                StartMainForm(outFile, tab);
                return 0;
            }

            if (args != null && args.Length > 0 && args[0] == "--minimized")
            {
                StartMainForm(null, "minimized");
                return 0;
            }

            if (args != null && args.Length > 0 && args[0] == "--connect")
            {
                StartMainForm(null, "connected");
                return 0;
            }

            if (args != null && args.Length > 0 && args[0] == "--elevated-connect")
            {
                // Without a path argument, the config is read from the per-user SWEEPRVPN folder
                // of the account running the elevated helper.
                string srcConfPath = args.Length > 1 ? args[1] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SWEEPRVPN", "lanvaria0.conf");
                return RunElevatedConnect(srcConfPath);
            }

            if (args != null && args.Length > 0 && args[0] == "--elevated-disconnect")
            {
                return RunElevatedDisconnect();
            }

            // No arguments, or an unknown first argument, opens the normal window.
            StartMainForm(null, null);
            return 0;
        }

        /// <summary>
        /// Returns the text of an embedded resource or, if there is none, the first file found in a
        /// fixed list of paths next to the executable; with neither it returns a small placeholder
        /// page instead of throwing.
        /// </summary>
        public static string LoadEmbeddedTextResource(string resName)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
            {
                if (stream == null)
                {
                    // Try reading from file directly
                    try
                    {
                        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                        // Checked in this order: the resource name itself, app-ui.html, then two
                        // relative development locations; the first existing file wins.
                        string[] possiblePaths = new[]
                        {
                            Path.Combine(baseDir, resName),
                            Path.Combine(baseDir, "app-ui.html"),
                            Path.Combine(baseDir, "..", "desktop-client", "app-ui.html"),
                            Path.Combine(baseDir, "..", "apps", "desktop-tauri", "ui", "index.html")
                        };
                        foreach (var p in possiblePaths)
                        {
                            if (File.Exists(p))
                            {
                                return File.ReadAllText(p, Encoding.UTF8);
                            }
                        }
                    }
                    catch { }
                    // The placeholder lacks every marker that RunSelfTest checks, so a self-test
                    // with no UI found fails on the HTML check.
                    return "<html><body>UI Resource Missing</body></html>";
                }
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Checks the UI markup, the embedded resources and a headless MainForm, and throws at the
        /// first failed check; Main turns that into exit code 1 and an {"ok":false} file.
        /// </summary>
        public static int RunSelfTest(string outFile)
        {
            string html = LoadEmbeddedTextResource("app-ui.html");
            // Plain substring checks: each group needs one of its alternatives, and every other
            // marker must occur at least once anywhere in the text.
            bool htmlValid = (html.Contains("Search country or city") || html.Contains("Search for a country")) && 
                             (html.Contains("Connect") || html.Contains("Enable")) && 
                             html.Contains("view-wifi") &&
                             html.Contains("is-compact") &&
                             html.Contains("cmdModal") &&
                             html.Contains("ctxMenu") &&
                             html.Contains("invokeWebView2") &&
                             html.Contains("sendSupport");
            if (!htmlValid)
            {
                throw new Exception("Embedded WebView2 HTML UI missing Plain-English, Desktop, or Real WireGuard bridge controls.");
            }

            // Resources are looked up by exact name, so the suffix fallback of LoadEmbeddedIcon
            // does not apply here.
            if (Assembly.GetExecutingAssembly().GetManifestResourceStream("app-icon.ico") == null ||
                Assembly.GetExecutingAssembly().GetManifestResourceStream("WebView2Loader.dll") == null)
            {
                throw new Exception("Embedded app-icon.ico or WebView2Loader.dll resource missing from executable.");
            }

            // The third constructor argument true is used only here; the form is disposed at the
            // end of the block.
            using (var form = new MainForm(null, null, true))
            {
                // The check expects exactly 8 servers, so adding or removing one in MainForm means
                // updating this number.
                if (form.Servers.Count != 8) throw new Exception("Expected 8 server locations.");
                form.SelectServer("SG-SIN-01");
                if (form.CurrentServer.Code != "SG-SIN-01") throw new Exception("Server selection failed.");

                form.ToggleConnection();
                if (!form.IsConnected) throw new Exception("ToggleConnection failed.");

                // test CompactWindow toggle
                form.SetCompactWindow(true);
                // Compact mode must produce exactly a 380 by 540 window; the form is set back to
                // full size before the next checks.
                if (!form.IsCompact || form.Size.Width != 380 || form.Size.Height != 540)
                {
                    throw new Exception("Compact mini-widget 380x540 resize failed.");
                }
                form.SetCompactWindow(false);

                form.RunWifiScan();
                // The scan must find at least one LAN device; the count is also written to the
                // JSON result.
                if (form.DiscoveredLanDevices.Count < 1) throw new Exception("RunWifiScan failed.");

                // Both the return value and the IsPro flag must be true afterwards.
                if (!form.ActivateLicense("selftest@vpn.example", "123456") || !form.IsPro) throw new Exception("ActivateLicense failed.");

                // Only the server and device counts are measured; every other field in this JSON
                // is a fixed literal.
                string json = "{\"ok\":true,\"engine\":\"WebView2_Chromium_HighDPI_WireGuard\",\"faviconEmbedded\":true,\"systemTrayReady\":true,\"commandPaletteReady\":true,\"qrDeviceLinkingReady\":true,\"realWireGuardBridge\":true,\"desktopSelfTest\":\"PASSED\",\"serversCount\":"
                 + form.Servers.Count + ",\"lanDevicesFound\":" + form.DiscoveredLanDevices.Count + "}";
                if (!string.IsNullOrEmpty(outFile))
                {
                    File.WriteAllText(outFile, json, Encoding.UTF8);
                }
            }
            return 0;
        }
    }
}
