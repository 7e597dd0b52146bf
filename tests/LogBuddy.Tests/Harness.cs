using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogBuddy.Tests
{
    // Drives the real LogBuddy form: answers its modal dialogs from Application.Idle and notes
    // the text of every dialog other than the login.
    public sealed class Harness : IDisposable
    {
        public const string User = "support";
        public const string Pass = "g3heim!";
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string Stubs = Path.Combine(RepoRoot, "stubs");
        public static readonly string Temp = "C:\\temp";
        public static readonly string ZipPath = Path.Combine(Temp, "CollectedLogs.zip");
        const string FtpKey = @"HKEY_CURRENT_USER\Software\CALBEREL\FTP-Buddy";

        public readonly List<string> Dialogs = new List<string>();
        public readonly string PowerShellLog = Path.GetTempFileName();
        public LogBuddy Form;
        readonly bool cancelLogin;
        readonly HashSet<Form> answered = new HashSet<Form>();
        readonly object oldFtpPath = Registry.GetValue(FtpKey, "InstallPath", null);

        // ftpBuddyPath: the InstallPath put in the registry for this form ("" removes it);
        // workDir: the folder the program is started from (default: its install folder)
        public Harness(bool cancelLogin = false, string ftpBuddyPath = null, string workDir = null)
        {
            this.cancelLogin = cancelLogin;
            Environment.CurrentDirectory = workDir ?? AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(Stubs + ":")) Environment.SetEnvironmentVariable("PATH", Stubs + ":" + path);
            Environment.SetEnvironmentVariable("POWERSHELL_STUB_LOG", PowerShellLog);
            File.Delete(ZipPath);
            SetFtpBuddyPath(ftpBuddyPath ?? Path.Combine(Stubs, "FTP-Buddy.exe"));
            Application.Idle += AnswerDialogs;
            Form = new LogBuddy();
            if (!Form.IsDisposed) Form.Show();
            Pump();
        }

        static void SetFtpBuddyPath(object value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\CALBEREL\FTP-Buddy"))
            {
                if (value == null || "".Equals(value)) key.DeleteValue("InstallPath", false);
                else key.SetValue("InstallPath", value);
            }
        }

        void AnswerDialogs(object sender, EventArgs e)
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f is LogBuddy || !answered.Add(f)) continue;
                if (f is LoginForm login)
                {
                    var boxes = login.Controls.OfType<TextBox>().ToList();
                    boxes[0].Text = User;
                    boxes[1].Text = Pass;
                    login.DialogResult = cancelLogin ? DialogResult.Cancel : DialogResult.OK;
                    continue;
                }
                Dialogs.Add(Describe(f));
                f.DialogResult = DialogResult.OK;
            }
        }

        // The dialog's caption, its controls' texts and its own string fields (a MessageBox
        // keeps its text in one under Mono)
        static string Describe(Control c)
        {
            var parts = new List<string> { c.Text };
            parts.AddRange(c.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(c) as string));
            parts.AddRange(c.Controls.Cast<Control>().Select(Describe));
            return string.Join("\n", parts.Where(p => !string.IsNullOrEmpty(p)));
        }

        public static void Pump(int milliseconds = 200)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < until) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        }

        public T Get<T>(string field) =>
            (T)typeof(LogBuddy).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);

        public SlidingToggleButton Toggle(string label)
        {
            var labels = Get<Label[]>("optionLabels");
            int i = Array.FindIndex(labels, l => l.Text == label);
            return i >= 0 ? Get<SlidingToggleButton[]>("toggleButtons")[i] : Get<SlidingToggleButton>("toggleWiresharkTraces");
        }

        // A click on the switch, as the mouse gives it
        public static void Click(Control c)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
            Pump();
        }

        public static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        // Runs the collect job as the button's handler does, pumping the UI until it is done
        public void Collect()
        {
            var run = (Task)typeof(LogBuddy).GetMethod("RunCollectLogsWithVisualsAsync", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, null);
            var until = DateTime.Now.AddMinutes(3);
            while (!run.IsCompleted && DateTime.Now < until) Pump(50);
            Assert.True(run.IsCompleted, "collect job did not finish");
            run.Wait();
        }

        // Runs the test with PATH holding, instead of the stand-ins, a powershell.exe running the
        // given shell commands, or none at all when commands is null
        public static void WithPowerShell(string commands, Action test)
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            string dir = Path.Combine(Path.GetTempPath(), "powershell-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            if (commands != null)
            {
                File.WriteAllText(Path.Combine(dir, "powershell.exe"), "#!/bin/sh\n" + commands + "\n");
                Process.Start("chmod", "+x " + Path.Combine(dir, "powershell.exe")).WaitForExit();
            }
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path.Replace(Stubs + ":", ""));
            try
            {
                test();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(dir, true);
            }
        }

        public string PowerShellRuns => File.Exists(PowerShellLog) ? File.ReadAllText(PowerShellLog) : "";

        // The text of a logging script as LogBuddy hands it to PowerShell
        public static string FilledScript(string name) =>
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "LoggingScripte", name))
                .Replace("##XPUSER##", User).Replace("##XPPASS##", Pass);

        static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            if (!Form.IsDisposed) Form.Dispose();
            Pump();
            Application.Idle -= AnswerDialogs;
            SetFtpBuddyPath(oldFtpPath);
            File.Delete(PowerShellLog);
            File.Delete(ZipPath);
        }
    }
}
