using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LogBuddy.Tests
{
    public class ToggleTests
    {
        const string CtiScript = "Aktivieren-CTI_Telefonie_Probleme.ps1";

        [Fact]
        public void ToggleRunsItsScriptWithCredentialsAndStatus()
        {
            using (var h = new Harness())
            {
                var cti = h.Toggle("CTI-Telefonie Probleme");
                Harness.Click(cti);
                Assert.True(cti.IsChecked);
                Harness.Click(cti);
                Assert.False(cti.IsChecked);

                string script = Harness.FilledScript(CtiScript);
                Assert.Contains(Harness.User, script);
                Assert.Contains(Harness.Pass, script);
                string tempScript = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "tempScript_0.ps1");
                Assert.Equal("Skript: tempScript_0.ps1\nStatus: Aktiv\n" + script + "\n" +
                             "Skript: tempScript_0.ps1\nStatus: Aus\n" + script + "\n", h.PowerShellRuns);
                Assert.False(File.Exists(tempScript));

                // another area runs its own script
                File.Delete(h.PowerShellLog);
                Harness.Click(h.Toggle("Präsenz Probleme"));
                Assert.Contains(Harness.FilledScript("Aktivieren-Präsenz_Probleme.ps1"), h.PowerShellRuns);
                Assert.DoesNotContain("CTI", h.PowerShellRuns);

                // without PowerShell the script with the credentials is removed all the same
                Harness.WithPowerShell(null, () => Harness.Click(h.Toggle("Journal Probleme")));
                Assert.False(File.Exists(tempScript.Replace("_0.", "_3.")));
            }
        }

        [Fact]
        public void ToggleWithoutScriptRunsNothingAndStaysSilent()
        {
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "LoggingScripte", CtiScript);
            File.Move(script, script + ".weg");
            try
            {
                using (var h = new Harness())
                {
                    Harness.Click(h.Toggle("CTI-Telefonie Probleme"));
                    Assert.Equal("", h.PowerShellRuns);
                    Assert.Empty(h.Dialogs);
                }
            }
            finally
            {
                File.Move(script + ".weg", script);
            }
        }
    }
}
