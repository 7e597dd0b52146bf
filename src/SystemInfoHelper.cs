using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace LogBuddy
{
    // Schreibt die System-Informationen, die der Reiter "Informationen" nennt, nach SystemInfo.txt
    public static class SystemInfoHelper
    {
        private const string Unbekannt = "unbekannt";

        public static Task CreateSystemInfoFile(string filePath)
        {
            return Task.Run(() =>
            {
                var lines = new List<string>();
                lines.Add("CPU Kerne: " + Environment.ProcessorCount);
                lines.Add("Arbeitsspeicher: " + Read(() =>
                    (new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / 1073741824.0).ToString("0.0") + " GB"));

                // System-ID und Versionen: ein Unterschlüssel je installiertem Produkt
                var productValues = new List<string>();
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CALBEREL"))
                {
                    foreach (string subKeyName in key?.GetSubKeyNames() ?? new string[0])
                        using (var subKey = key.OpenSubKey(subKeyName))
                            foreach (string valueName in subKey.GetValueNames())
                                productValues.Add($"{subKeyName} {valueName}: {subKey.GetValue(valueName)}");
                }
                if (productValues.Count == 0) productValues.Add("System-ID und Versionen: " + Unbekannt);
                lines.AddRange(productValues);

                // Dienste, deren Programm in einem CALBEREL-Ordner liegt: Name, ImagePath, Dienstekonto
                List<(string Name, string ImagePath, string Account)> services = null;
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
                {
                    if (key != null) services = new List<(string Name, string ImagePath, string Account)>();
                    foreach (string name in key?.GetSubKeyNames() ?? new string[0])
                        using (var service = key.OpenSubKey(name))
                        {
                            string imagePath = service?.GetValue("ImagePath") as string;
                            if (imagePath != null && imagePath.IndexOf(@"\CALBEREL\", StringComparison.OrdinalIgnoreCase) >= 0)
                                services.Add((name, imagePath, service.GetValue("ObjectName") as string));
                        }
                }
                lines.Add("Telefonie lokal: " + (services == null ? Unbekannt : YesNo(services.Any(s => s.ImagePath.IndexOf(@"\Telephony\", StringComparison.OrdinalIgnoreCase) >= 0))));

                object productType = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", null);
                lines.Add("Domänen Controller: " + (productType == null ? Unbekannt : YesNo("LanmanNT".Equals(productType))));
                object tsAppCompat = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Terminal Server", "TSAppCompat", null);
                lines.Add("Terminal Server: " + (tsAppCompat == null ? Unbekannt : YesNo(Convert.ToInt32(tsAppCompat) == 1)));

                lines.Add("CAPI Version: " + Read(() =>
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        foreach (string name in key.GetSubKeyNames())
                            using (var entry = key.OpenSubKey(name))
                                if ((entry?.GetValue("DisplayName") as string)?.Contains("CAPI") == true)
                                    return entry.GetValue("DisplayVersion") as string;
                    }
                    return "nicht installiert";
                }));

                lines.Add("Windows Version: " + Read(() =>
                {
                    const string currentVersion = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
                    string productName = Registry.GetValue(currentVersion, "ProductName", null) as string;
                    return productName == null ? null : $"{productName} (Build {Registry.GetValue(currentVersion, "CurrentBuild", null)})";
                }));

                lines.Add("Dienstekonto: " + (services == null ? Unbekannt : services.Count == 0 ? "nicht konfiguriert"
                    : string.Join(", ", services.Select(s => $"{s.Name}: {s.Account}"))));

                lines.Add("Letzte Windows Updates: " + Read(() =>
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT InstalledOn FROM Win32_QuickFixEngineering"))
                    {
                        var dates = searcher.Get().Cast<ManagementObject>()
                            .Select(m => DateTime.TryParse(m["InstalledOn"] as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : (DateTime?)null)
                            .Where(d => d.HasValue).ToList();
                        return dates.Count == 0 ? null : dates.Max().Value.ToString("dd.MM.yyyy");
                    }
                }));

                lines.Add("Inplace Upgrade: " + Read(() =>
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\Setup"))
                        return key == null ? null : YesNo(key.GetSubKeyNames().Any(n => n.StartsWith("Source OS", StringComparison.OrdinalIgnoreCase)));
                }));

                lines.Add("Netzwerkkarten: " + Read(() => string.Join("; ", NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up)
                    .Select(n => $"{n.Name} ({string.Join(", ", n.GetIPProperties().UnicastAddresses.Select(a => a.Address))})"))));

                File.WriteAllLines(filePath, lines);
            });
        }

        // Liefert "unbekannt", wenn ein Wert nicht gelesen werden kann
        private static string Read(Func<string> read)
        {
            try
            {
                return read() ?? Unbekannt;
            }
            catch
            {
                return Unbekannt;
            }
        }

        private static string YesNo(bool value) => value ? "Ja" : "Nein";
    }
}
