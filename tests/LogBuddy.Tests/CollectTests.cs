using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace LogBuddy.Tests
{
    public class CollectTests
    {
        // The telephony log folder as LogBuddy.cs names it; under Mono a folder of that name here
        static readonly string TelephonyLogDir = Regex.Match(
            File.ReadAllText(Path.Combine(Harness.RepoRoot, "src", "LogBuddy.cs")),
            @"logDirectory = @""([^""]+)""").Groups[1].Value;

        public static string[] ZipEntries() =>
            ZipFile.OpenRead(Harness.ZipPath).Entries.Select(e => e.FullName.Replace('\\', '/'))
                .Where(n => !n.EndsWith("/")).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        static void WithServerFiles(Action test)
        {
            Directory.CreateDirectory(Path.Combine(TelephonyLogDir, "Alt"));
            File.WriteAllText(Path.Combine(TelephonyLogDir, "server.log"), "log");
            File.WriteAllText(Path.Combine(TelephonyLogDir, "Alt", "server_1.log"), "alt");
            Directory.CreateDirectory(Harness.Temp);
            string dialParams = Path.Combine(Harness.Temp, "CALBEREL_DialParams.txt");
            string capture = Path.Combine(Harness.Temp, "eth0_120000.pcapng");
            File.WriteAllText(dialParams, "Amtsholung: 0");
            File.WriteAllText(capture, "capture");
            try
            {
                test();
            }
            finally
            {
                Directory.Delete(TelephonyLogDir, true);
                File.Delete(dialParams);
                File.Delete(capture);
            }
        }

        [Fact]
        public void CollectZipsEverythingAndSwitchesTelephonyTogglesOff()
        {
            WithServerFiles(() =>
            {
                using (var h = new Harness())
                {
                    var cti = h.Toggle("CTI-Telefonie Probleme");
                    Harness.Click(cti);
                    bool? switchedOffUiThread = null;
                    cti.CheckedChanged += (s, e) => switchedOffUiThread = !cti.InvokeRequired;
                    h.Collect();

                    Assert.Equal(new[]
                    {
                        "ApplicationEventLog.evtx", "CALBEREL_DialParams.txt", "SystemInfo.txt",
                        "Telephony_Log/Alt/server_1.log", "Telephony_Log/server.log", "Wireshark/eth0_120000.pcapng"
                    }, ZipEntries());
                    Assert.Contains("Skript: temp_get-wapasoko.ps1\nStatus: \n" + Harness.FilledScript("get-wapasoko.ps1"), h.PowerShellRuns);
                    Assert.False(cti.IsChecked);
                    Assert.True(switchedOffUiThread);
                    Assert.EndsWith("Skript: tempScript_0.ps1\nStatus: Aus\n" + Harness.FilledScript("Aktivieren-CTI_Telefonie_Probleme.ps1") + "\n", h.PowerShellRuns);
                    var button = h.Get<Button>("buttonCollectLogs");
                    Assert.True(button.Enabled);
                    Assert.Equal("Logfiles sammeln", button.Text);
                }
            });
        }

        [Fact]
        public void EventLogNeedsAnyToggleAndTelephonyLogsOneOfTheFirstThree()
        {
            WithServerFiles(() =>
            {
                using (var h = new Harness())
                {
                    h.Collect();
                    Assert.DoesNotContain("ApplicationEventLog.evtx", ZipEntries());
                    Assert.DoesNotContain(ZipEntries(), e => e.StartsWith("Telephony_Log/"));

                    Harness.Click(h.Toggle("Journal Probleme"));
                    h.Collect();
                    Assert.Contains("ApplicationEventLog.evtx", ZipEntries());
                    Assert.DoesNotContain(ZipEntries(), e => e.StartsWith("Telephony_Log/"));
                }
            });
        }

        [Fact]
        public void SystemInfoHoldsCoresAndRegistryValues()
        {
            const string product = @"SOFTWARE\CALBEREL\testserver";
            const string service = @"SYSTEM\CurrentControlSet\Services\testdienst";
            const string options = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions";
            object oldProductType = Registry.GetValue(options, "ProductType", null);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + product, "Version", "9.8.7");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + service, "ImagePath", @"C:\Programme\CALBEREL\Server\Telephony\dienst.exe");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + service, "ObjectName", @".\telefonie");
            Registry.SetValue(options, "ProductType", "LanmanNT");
            try
            {
                using (var h = new Harness())
                {
                    h.Collect();
                    string info;
                    using (var zip = ZipFile.OpenRead(Harness.ZipPath))
                    using (var reader = new StreamReader(zip.GetEntry("SystemInfo.txt").Open()))
                        info = reader.ReadToEnd();
                    Assert.StartsWith("CPU Kerne: " + Environment.ProcessorCount + "\n", info);
                    Assert.Contains("\ntestserver Version: 9.8.7\n", info);
                    Assert.Contains("\nTelefonie lokal: Ja\n", info);
                    Assert.Contains("\nDomänen Controller: Ja\n", info);
                    Assert.Contains("\nDienstekonto: testdienst: .\\telefonie\n", info);
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(product, false);
                Registry.LocalMachine.DeleteSubKeyTree(service, false);
                if (oldProductType == null) Registry.LocalMachine.OpenSubKey(options.Substring(19), true).DeleteValue("ProductType");
                else Registry.SetValue(options, "ProductType", oldProductType);
            }
        }

        [Fact]
        public void CollectWithLoudOrMissingPowerShell()
        {
            using (var h = new Harness())
            {
                // a script that writes much to standard error
                Harness.WithPowerShell("head -c 300000 /dev/zero | tr '\\0' x >&2", h.Collect);
                Assert.Contains("SystemInfo.txt", ZipEntries());

                Harness.WithPowerShell(null, h.Collect);
                Assert.False(File.Exists(Path.Combine(Harness.Temp, "temp_get-wapasoko.ps1")));
            }
        }

        [Fact]
        public void MissingCollectScriptMakesNoZip()
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "LoggingScripte", "get-wapasoko.ps1");
            File.Move(script, script + ".weg");
            try
            {
                using (var h = new Harness())
                {
                    h.Collect();
                    Assert.False(File.Exists(Harness.ZipPath));
                    var button = h.Get<Button>("buttonCollectLogs");
                    Assert.True(button.Enabled);
                    Assert.Equal("Logfiles sammeln", button.Text);
                }
            }
            finally
            {
                File.Move(script + ".weg", script);
            }
        }
    }
}
