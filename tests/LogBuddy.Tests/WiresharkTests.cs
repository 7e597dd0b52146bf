/*
 * Tests the "Wireshark Trace" toggle against a Harness, with the Wireshark InstallDir registry
 * value pointed at a stub directory. The constructor saves the previous value, redirects it and
 * starts a background thread that sends UDP to the loopback. Dispose stops that thread, restores
 * or deletes the value and removes pcapng captures. Each trace test reads the dumpcap ids the
 * harness recorded and kills any survivors in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace LogBuddy.Tests
{
    public class WiresharkTests : IDisposable
    {
        const string WiresharkKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Wireshark";
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the value before
        /// the redirect; it is null when the value is absent.
        /// </summary>
        readonly object oldInstallDir = Registry.GetValue(WiresharkKey, "InstallDir", null);
        /// <summary>
        /// Volatile so the sender loop sees the false written by Dispose.
        /// </summary>
        volatile bool sending = true;
        readonly Thread sender;

        public WiresharkTests()
        {
            Registry.SetValue(WiresharkKey, "InstallDir", Path.Combine(Harness.Stubs, "Wireshark"));
            // Traffic on the loopback while the interfaces are tested: at most 1200 datagrams in 2 minutes
            sender = new Thread(() =>
            {
                using (var udp = new UdpClient())
                    for (int i = 0; i < 1200 && sending; i++)
                    {
                        // Sends a 100-byte zero datagram every 100 ms, so 1200 sends last about
                        // 120 seconds.
                        udp.Send(new byte[100], 100, "127.0.0.1", 9999);
                        Thread.Sleep(100);
                    }
            }) { IsBackground = true };
            sender.Start();
        }

        public void Dispose()
        {
            sending = false;
            // Waits at most one sleep interval, so the sender is gone before the registry is
            // restored.
            sender.Join();
            // With no earlier value, the value is deleted rather than written as null; false
            // tolerates its absence, for example after the no-InstallDir test.
            if (oldInstallDir == null) Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Wireshark", true)?.DeleteValue("InstallDir", false);
            else Registry.SetValue(WiresharkKey, "InstallDir", oldInstallDir);
            if (Directory.Exists(Harness.Temp))
                foreach (string capture in Directory.GetFiles(Harness.Temp, "*.pcapng")) File.Delete(capture);
        }

        /// <summary>
        /// Matching on the recorded ids ignores unrelated dumpcap processes on the machine.
        /// </summary>
        static List<Process> Running(IEnumerable<int> pids) =>
            Process.GetProcessesByName("dumpcap").Where(p => pids.Contains(p.Id) && !p.HasExited).ToList();

        [Fact]
        public void TraceCapturesInterfacesWithTrafficUntilSwitchedOff()
        {
            using (var h = new Harness())
            {
                var trace = h.Toggle("Wireshark Trace");
                Harness.Click(trace);
                // ToList takes a snapshot, so later changes the harness makes to its list are not
                // seen.
                var pids = h.Get<List<int>>("startedDumpcapPids").ToList();
                try
                {
                    Assert.NotEmpty(Running(pids));
                    // Expects a file named Loopback_ plus six digits.
                    Assert.Contains(Directory.GetFiles(Harness.Temp), f => Regex.IsMatch(Path.GetFileName(f), @"^Loopback_\d{6}.*\.pcapng$"));

                    Harness.Click(trace);
                    Assert.Empty(Running(pids));
                }
                finally
                {
                    Running(pids).ForEach(p => p.Kill());
                }
            }
        }

        [Fact]
        public void CollectStopsTheTraceAndZipsItsCaptures()
        {
            using (var h = new Harness())
            {
                var trace = h.Toggle("Wireshark Trace");
                Harness.Click(trace);
                var pids = h.Get<List<int>>("startedDumpcapPids").ToList();
                try
                {
                    Assert.NotEmpty(Running(pids));
                    h.Collect();
                    // Collect must switch the trace off before zipping.
                    Assert.False(trace.IsChecked);
                    Assert.Empty(Running(pids));
                    Assert.Contains(CollectTests.ZipEntries(), e => Regex.IsMatch(e, @"^Wireshark/Loopback_\d{6}.*\.pcapng$"));
                }
                finally
                {
                    Running(pids).ForEach(p => p.Kill());
                }
            }
        }

        [Fact]
        public void TraceWithoutInstallDirStartsNothing()
        {
            // Dispose later restores the value saved before the constructor ran.
            Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Wireshark", true).DeleteValue("InstallDir");
            using (var h = new Harness())
            {
                Harness.Click(h.Toggle("Wireshark Trace"));
                Assert.Contains(h.Dialogs, d => d.Contains("Der Installationspfad von Wireshark konnte nicht gefunden werden."));
                Assert.Empty(h.Get<List<int>>("startedDumpcapPids"));
            }
        }
    }
}
