using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace LogBuddy.Tests
{
    public class FtpBuddyTests : IDisposable
    {
        readonly string outbox = Path.Combine(Path.GetTempPath(), "FTP-Buddy-Outbox-" + Guid.NewGuid().ToString("N"));

        public FtpBuddyTests() => Environment.SetEnvironmentVariable("FTPBUDDY_OUTBOX", outbox);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("FTPBUDDY_OUTBOX", null);
            if (Directory.Exists(outbox)) Directory.Delete(outbox, true);
        }

        [Fact]
        public void SendHandsTheCollectedZipToFtpBuddy()
        {
            using (var h = new Harness())
            {
                h.Collect();
                h.Get<Button>("buttonSendToFtpBuddy").PerformClick();
                string arrived = Path.Combine(outbox, "CollectedLogs.zip");
                for (int i = 0; i < 100 && !File.Exists(arrived); i++) Harness.Pump(100);
                Assert.Equal(File.ReadAllBytes(Harness.ZipPath), File.ReadAllBytes(arrived));
                Assert.Empty(h.Dialogs);
            }
        }

        [Fact]
        public void SendWithoutZipShowsErrorAndStartsNothing()
        {
            using (var h = new Harness())
            {
                h.Get<Button>("buttonSendToFtpBuddy").PerformClick();
                Harness.Pump(1000);
                Assert.Contains(h.Dialogs, d => d.Contains($"Die zu sendende Datei ({Harness.ZipPath}) wurde nicht gefunden."));
                Assert.False(Directory.Exists(outbox));
            }
        }

        [Fact]
        public void InstallCheckDisablesSendAndHintsOnceWithoutHelper()
        {
            foreach (string installPath in new[] { "", "/nicht/installiert/FTP-Buddy.exe" })
                using (var h = new Harness(ftpBuddyPath: installPath))
                {
                    Assert.Single(h.Dialogs, d => d.StartsWith("FTP-Buddy nicht installiert"));
                    Assert.False(h.Get<Button>("buttonSendToFtpBuddy").Enabled);
                }
            using (var h = new Harness())
            {
                Assert.Empty(h.Dialogs);
                Assert.True(h.Get<Button>("buttonSendToFtpBuddy").Enabled);
            }
        }
    }
}
