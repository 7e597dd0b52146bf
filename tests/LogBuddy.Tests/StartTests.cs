using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LogBuddy.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoginOpensMainFormWithItsTabs()
        {
            // started from another folder than the install folder
            using (var h = new Harness(workDir: Path.GetTempPath()))
            {
                Assert.False(h.Form.IsDisposed);
                Assert.Equal("LogBuddy - Beta", h.Form.Text);
                var tabs = h.Get<TabControl>("tabControl").TabPages.Cast<TabPage>().Select(t => t.Text);
                Assert.Equal(new[] { "Log Buddy", "Settings", "Informationen" }, tabs);
                Assert.Equal(Harness.User, h.Get<string>("userName"));
                Assert.Equal(Harness.Pass, h.Get<string>("password"));
            }
        }

        [Fact]
        public void CancelledLoginDisposesTheForm()
        {
            using (var h = new Harness(cancelLogin: true, ftpBuddyPath: ""))
            {
                Assert.StartsWith("Anmeldung abgebrochen.", Assert.Single(h.Dialogs));
                Assert.True(h.Form.IsDisposed);
            }
        }

        [Fact]
        public void SettingsTabSwitchesDebugAndSatelliteFieldsAndShowsInfo()
        {
            using (var h = new Harness())
            {
                var settings = h.Get<TabPage>("tabPageSettings");
                h.Get<TabControl>("tabControl").SelectedTab = settings;
                var debug = h.Get<CheckBox>("checkBoxDebugSettings");
                debug.Checked = true;
                Harness.Pump();
                debug.Checked = false;
                Harness.Pump();
                Assert.Contains(h.Dialogs, d => d.Contains("Debugmeldungen aktiviert."));
                Assert.Contains(h.Dialogs, d => d.Contains("Debugmeldungen deaktiviert."));

                var satellite = Harness.All(settings).OfType<CheckBox>().Single(c => c.Text == "Satellite");
                string[] fields = { "IP-Adresse", "Anmeldename", "Passwort" };
                satellite.Checked = true;
                Assert.Equal(fields, Harness.All(settings).OfType<TextBox>().Select(t => t.Text).Reverse());
                satellite.Checked = false;
                Assert.Empty(Harness.All(settings).OfType<TextBox>());

                h.Dialogs.Clear();
                var info = Harness.All(settings).OfType<Button>().Single(b => b.Text == "Info");
                Assert.Same(info, settings.GetChildAtPoint(new Point(info.Left + info.Width / 2, info.Top + info.Height / 2)));
                info.PerformClick();
                Harness.Pump();
                Assert.Contains(h.Dialogs, d => d.Contains("zusätzliche Systeminformationen gesammelt"));
            }
        }
    }
}
