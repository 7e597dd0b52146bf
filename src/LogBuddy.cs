/*
 * A Windows Forms tool that lets a user switch six diagnostic logging options and a packet capture
 * on or off, then collects logs into a ZIP file at C:\temp\CollectedLogs.zip that a separate
 * button passes to an external sender program. Each option toggle runs its own PowerShell script
 * on a temporary copy, with the user name and password from the login dialog put in place of its
 * placeholders. The capture toggle probes every dumpcap interface for traffic and starts
 * ring-buffer captures. Their process ids go into a locked list that the UI thread and the
 * collection worker both use. Collecting runs on a thread-pool task that stops captures, copies
 * files into a fresh staging folder, runs the collect script, adds system info, the event log and
 * telephony logs, and zips the staging folder. debugEnabled, set on the settings tab, decides
 * whether most progress and error messages appear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;
using System.Text;
using System.Drawing;
using System.Reflection;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Security.AccessControl;
using System.Threading;

namespace LogBuddy
{
    /// <summary>
    /// One form owns both the UI and all collection logic. Fields set during construction, such as
    /// the credentials and the toggle arrays, are read later from the collection worker thread.
    /// </summary>
    public class LogBuddy : Form
    {
        /// <summary>
        /// False at start and changed only by the settings check box. When false, most progress and
        /// error boxes are suppressed, but not the error boxes in StartWiresharkTraces or in the
        /// send-button handler.
        /// </summary>
        private bool debugEnabled = false;
        /// <summary>
        /// Set from the login dialog in the constructor and put in place of the user placeholder in
        /// every script copy, both for the option scripts and for the collect script.
        /// </summary>
        private string userName;
        /// <summary>
        /// Set together with userName and substituted for the password placeholder in the same
        /// script copies.
        /// </summary>
        private string password;
        private Image collectDefaultImage;
        /// <summary>
        /// Holds either the loaded spinner GIF or the drawn arc fallback. It is set once by
        /// InitCollectButtonVisuals and shown in the status picture box only while in the Loading
        /// state.
        /// </summary>
        private Image spinnerImage;
        /// <summary>
        /// The collect button's caption as built in InitializeComponent, kept so the Idle state can
        /// restore it after the temporary "Sammeln..." text.
        /// </summary>
        private string collectDefaultText;
        /// <summary>
        /// Created in InitializeComponent as the third control in the bottom flow panel, after the
        /// two buttons, and kept hidden unless collecting is in progress.
        /// </summary>
        private PictureBox pictureCollectStatus;
        /// <summary>
        /// Used for the picture box size and for the panel height. With 30 px plus the panel's 10 +
        /// 10 vertical padding plus 4, the minimum is 54, so the 60 px floor in InitializeComponent
        /// wins.
        /// </summary>
        private static readonly Size SpinnerDisplaySize = new Size(30, 30);
        /// <summary>
        /// Set only when spinner.gif exists. If loading then fails, the drawn fallback is used even
        /// though this path stays set.
        /// </summary>
        private string spinnerGifPath;
        private TableLayoutPanel tableLayoutPanel;
        /// <summary>
        /// Entry i belongs to optionTexts[i] and scriptPaths[i], so these three orders must stay
        /// aligned. The capture toggle is held separately in toggleWiresharkTraces and is not part
        /// of this array.
        /// </summary>
        private SlidingToggleButton[] toggleButtons;
        /// <summary>
        /// Parallel to toggleButtons. It is read only to name the option in the toggle handler's
        /// error message.
        /// </summary>
        private Label[] optionLabels;
        private Button buttonCollectLogs;
        private Button buttonSendToFtpBuddy;
        private FlowLayoutPanel panelButtons;
        private CheckBox checkBoxDebugSettings;

        // ControlPanel Dock-Elemente
        private TabControl tabControl;
        private TabPage tabPageLogBuddy;
        private TabPage tabPageSettings;
        private TabPage tabPageInformation;
        /// <summary>
        /// The seventh row of the option table. Its handler is attached in InitializeComponent,
        /// before login, unlike the six option toggles.
        /// </summary>
        private SlidingToggleButton toggleWiresharkTraces;

        // P/Invoke for console control
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(uint dwProcessId);
        [DllImport("kernel32.dll")]
        private static extern bool FreeConsole();
        [DllImport("kernel32.dll")]
        private static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate HandlerRoutine, bool Add);
        /// <summary>
        /// With a process group of 0, the event goes to every process attached to the current
        /// console. After AttachConsole this includes the target dumpcap.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);
        /// <summary>
        /// Signature of a console control handler. TryGracefulStop passes null instead: with Add
        /// true this process ignores Ctrl+C, and with Add false normal handling returns.
        /// </summary>
        private delegate bool ConsoleCtrlDelegate(uint CtrlType);

        // Skripte für die einzelnen Diagnose-Optionen
        private readonly string[] scriptPaths = new string[]
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "LoggingScripte", "Aktivieren-CTI_Telefonie_Probleme.ps1"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "LoggingScripte", "Aktivieren-SIP_Telefonie_Probleme.ps1"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "LoggingScripte", "Aktivieren-TeamDesk-Probleme.ps1"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "LoggingScripte", "Aktivieren-Journal_Probleme.ps1"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "LoggingScripte", "Aktivieren-Präsenz_Probleme.ps1"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "LoggingScripte", "Aktivieren-Client_Verbindungs_Probleme.ps1")
        };

        // Enum to track the state of the collect button
        private enum CollectButtonVisualState
        {
            /// <summary>
            /// Idle enables the collect button with its default caption. Loading disables it, shows
            /// "Sammeln..", the wait cursor and the spinner.
            /// </summary>
            Idle,
            Loading
        }

        // Track execution to enable one-time feedback
        private bool logsCollected = false;
        /// <summary>
        /// Keeps the dialog about the missing sender program to at most one appearance per form
        /// instance.
        /// </summary>
        private bool ftpBuddyMessageShown = false;

        // Track Wireshark processes
        private readonly List<int> startedDumpcapPids = new List<int>();

        // Track the current visual state of the collect button
        private CollectButtonVisualState currentCollectState = CollectButtonVisualState.Idle;

        // Diagnose-Toggles, die BEIM COLLECT temporär deaktiviert werden sollen (nur noch für Telephony Logs genutzt)
        private static readonly int[] diagnosticToggleIndices = new int[] { 0, 1, 2 };

        /// <summary>
        /// The order of steps matters. InitializeComponent creates the buttons and toggles that
        /// InitCollectButtonVisuals and the handler loop below read.
        /// </summary>
        public LogBuddy()
        {
            InitializeComponent();
            Text = "LogBuddy - Beta";
            CheckAdminPrivileges();
            var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "XPhone-Icon-Log.ico");
            // The icon file must exist under Resources. Otherwise the Icon constructor throws and
            // the form is never created.
            Icon = new Icon(iconPath);
            // Initialize status picture box & cached visuals
            EnsureStatusPictureBox();
            InitCollectButtonVisuals();
            buttonCollectLogs.Enabled = true;
            // CheckFtpBuddyInstallation at the end of the constructor may disable the send button
            // again.
            buttonSendToFtpBuddy.Enabled = true;

            // A cancelled or closed login dialog ends construction here, before any option toggle
            // handler is attached.
            using (LoginForm loginForm = new LoginForm())
            {
                if (loginForm.ShowDialog() == DialogResult.OK)
                {
                    userName = loginForm.UserName;
                    password = loginForm.Password;
                }
                else
                {
                    MessageBox.Show("Anmeldung abgebrochen.");
                    this.Close();
                    return;
                }
            }

            // Toggle handlers are attached only after a successful login. Scripts therefore always
            // run with the credentials chosen here.
            for (int i = 0; i < toggleButtons.Length; i++)
            {
                toggleButtons[i].CheckedChanged += ToggleButton_CheckedChanged;
            }
            CheckAdminPrivileges();
            // Runs while still inside the constructor, so its dialog can appear before the main
            // form is first shown.
            CheckFtpBuddyInstallation();
        }

        // Warten auf Dateistabilität durch Polling
        private async Task<bool> WaitForFilesStableByPolling(int maxWaitSeconds = 15)
        {
            // Watches the top-level capture files in C:\temp once per second. It stops after five
            // checks in a row show no change, or after maxWaitSeconds checks. A change is a
            // different size, a file still locked, or a newly found file. Every exit path returns
            // true, including timeout and exceptions such as a missing C:\temp, so the result only
            // marks that waiting is over. With the default of 15 and files that are already
            // settled, it returns after about five seconds.
            string tempDirectory = "C:\\temp";
            // The same three extensions are used by HasWiresharkFiles, WaitForFilesAccessible and
            // SecureCopyWiresharkFiles.
            string[] patterns = new[] { "*.pcap", "*.pcapng", "*.cap" };

            try
            {
                // Alle relevanten Dateien finden und Snapshot erstellen
                var fileSnapshots = new Dictionary<string, long>();

                // Takes the first snapshot of file sizes. A file whose size cannot be read is left
                // out and can be picked up later as a new file.
                foreach (string pattern in patterns)
                {
                    string[] files = Directory.GetFiles(tempDirectory, pattern);
                    foreach (string file in files)
                    {
                        try
                        {
                            var fileInfo = new FileInfo(file);
                            fileSnapshots[file] = fileInfo.Length;
                        }
                        catch { }
                    }
                }

                // With nothing to watch, the method counts as stable at once, with no delay at
                // all.
                if (fileSnapshots.Count == 0)
                {
                    if (debugEnabled) MessageBox.Show("Keine Wireshark-Dateien zum Überwachen gefunden.", "Datei-Stabilität",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true; // Keine Dateien = kein Problem
                }

                if (debugEnabled) MessageBox.Show($"Überwache {fileSnapshots.Count} Wireshark-Datei(en) auf Stabilität (Polling-Methode)...",
                    "Datei-Stabilität", MessageBoxButtons.OK, MessageBoxIcon.Information);

                int checksWithoutChange = 0;
                int totalChecks = 0;
                // One check per loop pass, because each pass starts with a one-second delay.
                // IsFileLocked retries can add about one more second per locked file, so real time
                // can run past maxWaitSeconds.
                int maxChecks = maxWaitSeconds; // 1 Check pro Sekunde

                while (totalChecks < maxChecks)
                {
                    await Task.Delay(1000); // 1 Sekunde warten
                    totalChecks++;

                    bool anyChanges = false;
                    bool anyLocked = false;
                    var currentSnapshots = new Dictionary<string, long>();

                    // Prüfe alle überwachten Dateien
                    foreach (var kvp in fileSnapshots)
                    {
                        try
                        {
                            // A deleted file is skipped and not carried into currentSnapshots, so
                            // it drops out of the watch list the next time the snapshot is
                            // replaced.
                            if (!File.Exists(kvp.Key))
                                continue; // Datei wurde gelöscht

                            // Datei-Lock-Check: Versuche Datei zu öffnen
                            if (IsFileLocked(kvp.Key))
                            {
                                anyLocked = true;
                                anyChanges = true; // Gesperrte Dateien = "Änderung"
                                if (debugEnabled) MessageBox.Show($"Datei {Path.GetFileName(kvp.Key)} ist noch gesperrt",
                                    "Datei gesperrt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                // A locked file keeps its previous size in the new snapshot,
                                // because its size is not read in this pass.
                                currentSnapshots[kvp.Key] = kvp.Value;
                            }
                            else
                            {
                                // Datei ist frei - prüfe Größenänderung
                                var fileInfo = new FileInfo(kvp.Key);
                                long currentSize = fileInfo.Length;
                                currentSnapshots[kvp.Key] = currentSize;

                                // Example: 1048576 bytes before and 1050624 now counts as a change
                                // and resets the quiet-check counter.
                                if (currentSize != kvp.Value)
                                {
                                    anyChanges = true;
                                    if (debugEnabled) MessageBox.Show($"Datei {Path.GetFileName(kvp.Key)} ändert sich noch: {kvp.Value} -> {currentSize} bytes",
                                        "Dateiänderung erkannt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                            }
                        }
                        catch { }
                    }

                    // Prüfe auf neue Dateien
                    foreach (string pattern in patterns)
                    {
                        string[] files = Directory.GetFiles(tempDirectory, pattern);
                        foreach (string file in files)
                        {
                            if (!fileSnapshots.ContainsKey(file))
                            {
                                try
                                {
                                    // Prüfe Alter der Datei - nur kürzlich erstellte sind relevant
                                    var fileInfo = new FileInfo(file);
                                    // A file created less than two seconds ago counts as a change
                                    // but is not recorded yet. A later pass adds it once it is at
                                    // least two seconds old.
                                    if ((DateTime.Now - fileInfo.CreationTime).TotalSeconds < 2.0)
                                    {
                                        anyChanges = true;
                                        // Sehr neue Datei - noch nicht in den Snapshot aufnehmen
                                        continue;
                                    }

                                    // An older file seen for the first time joins the watch list
                                    // and still counts as a change in this pass.
                                    currentSnapshots[file] = fileInfo.Length;
                                    anyChanges = true;
                                    if (debugEnabled) MessageBox.Show($"Neue Datei gefunden: {Path.GetFileName(file)}",
                                        "Neue Datei", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                                catch { }
                            }
                        }
                    }

                    // Prüfe Stabilität
                    if (anyChanges)
                    {
                        // Any change starts the quiet-check count again, so five quiet passes are
                        // needed after the last change.
                        checksWithoutChange = 0;
                        // Swapping in the new snapshot makes the next pass compare against the
                        // latest sizes rather than the first ones.
                        fileSnapshots = currentSnapshots; // Update snapshots
                        if (debugEnabled & anyLocked) MessageBox.Show($"Warte weiter - Dateien sind noch gesperrt (Check {totalChecks}/{maxChecks})",
                            "Warten", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        checksWithoutChange++;
                        // Example with maxWaitSeconds 15: a file that last grows at check 8
                        // reaches five quiet checks at check 13, and the method returns there.
                        if (checksWithoutChange >= 5) // 5 aufeinanderfolgende Checks ohne Änderung
                        {
                            if (debugEnabled) MessageBox.Show($"Dateien sind stabil und nicht mehr gesperrt ({checksWithoutChange} aufeinanderfolgende Checks).",
                                "Dateien stabil", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return true;
                        }
                    }
                }

                if (debugEnabled) MessageBox.Show($"Timeout nach {maxWaitSeconds} Sekunden erreicht. Fahre trotzdem fort.",
                    "Timeout", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return true; // Auch bei Timeout fortfahren
            }
            catch (Exception ex)
            {
                if (debugEnabled) MessageBox.Show($"Fehler beim Warten auf Dateistabilität: {ex.Message}",
                    "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return true; // Bei Fehlern trotzdem fortfahren
            }
        }

        // Methode die Wireshark-Traces vor der Collect-Operation stoppt
        private async Task EnsureWiresharkStoppedBeforeCollection()
        {
            // Takes one of two paths. If tracked dumpcap processes still run, it stops them, waits
            // 5 s, polls for up to 30 checks, then waits 2 s more. If none run but capture files
            // exist, it waits 2 s, polls for up to 15 checks, then waits 1 s more. With neither,
            // it returns at once. StopDumpcapTraces blocks the calling thread, so the first await
            // starts only after it returns.
            if (AreWiresharkTracesActive())
            {
                if (debugEnabled) MessageBox.Show("Aktive Wireshark-Traces erkannt. Stoppe diese vor dem Sammeln der Logs.",
                    "Wireshark Traces", MessageBoxButtons.OK, MessageBoxIcon.Information);
                StopDumpcapTraces();

                // Deutlich längere Wartezeit für Windows um Dateihandles freizugeben
                await Task.Delay(5000); // 5 Sekunden warten
                await WaitForFilesStableByPolling(30); // Mit Polling überwachen

                // Zusätzliche kurze Pause für Windows-Dateisystem
                await Task.Delay(2000); // 2 Sekunden
                if (debugEnabled) MessageBox.Show("Wireshark-Traces gestoppt und Dateien freigegeben. Sammlung wird fortgesetzt.",
                    "Wireshark Traces", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (HasWiresharkFiles())
            {
                // Falls keine Traces aktiv, aber Dateien vorhanden, ebenfalls kurze Pause für Prozessfinalisierung
                if (debugEnabled) MessageBox.Show("Vorhandene Wireshark-Dateien erkannt. Prüfe Dateistabilität...",
                    "Wireshark Dateien", MessageBoxButtons.OK, MessageBoxIcon.Information);
                await Task.Delay(2000); // 2 Sekunden warten
                await WaitForFilesStableByPolling(15); // Polling-Überwachung für vorhandene Dateien
                await Task.Delay(1000); // Kurze zusätzliche Pause
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the spinner picture box only if the field is still null. InitializeComponent
        /// already creates one inside the bottom flow panel, so after construction this returns at
        /// once. In the creation path, the box is added to the send button's parent, or to the form
        /// if there is none, and is repositioned on every layout of that parent and every form
        /// resize.
        /// </summary>
        private void EnsureStatusPictureBox()
        {
            if (pictureCollectStatus != null)
                return;
            pictureCollectStatus = new PictureBox
            {
                Size = SpinnerDisplaySize,
                SizeMode = PictureBoxSizeMode.Zoom,
                Visible = false
            };
            // Place next to the collect button inside the controls area.
            var parent = buttonSendToFtpBuddy?.Parent ?? this;
            parent.Controls.Add(pictureCollectStatus);
            PositionStatusPicture();
            parent.Layout += (s, e) => PositionStatusPicture();
            this.Resize += (s, e) => PositionStatusPicture();
        }

        /// <summary>
        /// Handles two layouts. Inside a FlowLayoutPanel, only the panel height and the box's top
        /// margin are adjusted. Anywhere else, the box is placed 12 px to the right of the send
        /// button and centred vertically on it.
        /// </summary>
        private void PositionStatusPicture()
        {
            if (pictureCollectStatus == null || buttonSendToFtpBuddy == null) return;
            // If inside FlowLayoutPanel, do not absolutely position (FlowLayout manages location)
            if (pictureCollectStatus.Parent is FlowLayoutPanel flp)
            {
                // Stelle sicher, dass Panel hoch genug ist für das Spinner-Bild
                int minHeight = SpinnerDisplaySize.Height + flp.Padding.Vertical + 4;
                // Example: 30 px spinner + 20 px vertical padding + 4 = 54, so a 60 px panel is
                // left as it is.
                if (flp.Height < minHeight)
                    flp.Height = minHeight;
                
                // Vertikale Zentrierung im Flow berücksichtigen
                int newVertMargin = Math.Max(0, (flp.Height - SpinnerDisplaySize.Height) / 2);
                // The margin is reset and layout forced only when the value really changes.
                // PerformLayout raises Layout again, and this check lets the second pass do
                // nothing. Example: a 60 px panel gives (60 - 30) / 2 = 15.
                if (pictureCollectStatus.Margin.Top != newVertMargin)
                {
                    pictureCollectStatus.Margin = new Padding(pictureCollectStatus.Margin.Left, newVertMargin, pictureCollectStatus.Margin.Right, 0);
                    flp.PerformLayout();
                }
            }
            else
            {
                // Example: a 40 px button at Top 10 with the 30 px box gives 10 + (40 - 30) / 2 =
                // 15. Negative results are clamped to 0.
                int top = buttonSendToFtpBuddy.Top + ((buttonSendToFtpBuddy.Height - pictureCollectStatus.Height) / 2);
                if (top < 0) top = 0;
                pictureCollectStatus.Location = new Point(buttonSendToFtpBuddy.Right + 12, top);
            }
        }

        /// <summary>
        /// Must run after InitializeComponent, because it reads the collect button's caption. The
        /// GIF is loaded at its own size and scaled by the picture box's Zoom mode. Any load
        /// failure leaves spinnerImage null, and the drawn fallback is used instead.
        /// </summary>
        private void InitCollectButtonVisuals()
        {
            collectDefaultText = buttonCollectLogs.Text;
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // GIF spinner if present
            var gif = Path.Combine(baseDir, "Resources", "spinner.gif");
            try
            {
                // Image.FromFile keeps the file open while the image is alive, so spinner.gif
                // stays locked as long as spinnerImage holds it.
                if (File.Exists(gif))
                {
                    spinnerGifPath = gif;
                    // Load without resizing - preserve original GIF resolution
                    spinnerImage = Image.FromFile(gif);
                }
            }
            catch
            {
                spinnerImage = null;
            }
            // Fallbacks if gif load failed -> simple vector spinner bitmap (transparent, no border)
            if (spinnerImage == null)
            {
                // The fallback is a transparent 32 by 32 bitmap with a 270 degree blue arc
                // starting at 30 degrees. It is drawn in a 24 px square inset by 4 px, so the 4 px
                // pen stays inside the bitmap. The 30 px picture box zooms it down slightly.
                var bmp = new Bitmap(32, 32);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent); // Durchsichtiger Hintergrund
                    using (var pen = new Pen(Color.DodgerBlue, 4))
                        g.DrawArc(pen, 4, 4, 24, 24, 30, 270);
                }
                spinnerImage = bmp;
            }
        }

        /// <summary>
        /// Draws source scaled to width by height with high-quality settings and the same DPI, then
        /// disposes source. The caller gives up the source and owns the returned bitmap. The aspect
        /// ratio is not kept: a 64 by 32 source drawn to 30 by 30 is stretched.
        /// </summary>
        private static Image ResizeImage(Image source, int width, int height)
        {
            var dest = new Bitmap(width, height);
            dest.SetResolution(source.HorizontalResolution, source.VerticalResolution);
            using (var gfx = Graphics.FromImage(dest))
            {
                gfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                gfx.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                gfx.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                gfx.DrawImage(source, 0, 0, width, height);
            }
            source.Dispose();
            return dest;
        }

        /// <summary>
        /// Records the state and switches the caption, the enabled flag, the wait cursor and the
        /// spinner together. It must run on the UI thread. RunCollectLogsWithVisualsAsync calls it
        /// before the awaited worker task and again in its continuation, which returns to the UI
        /// context.
        /// </summary>
        private void UpdateCollectButtonState(CollectButtonVisualState state)
        {
            if (buttonCollectLogs == null) return;
            // Ensure current status picture still there
            EnsureStatusPictureBox();
            currentCollectState = state;
            switch (state)
            {
                case CollectButtonVisualState.Idle:
                    buttonCollectLogs.Enabled = true;
                    buttonCollectLogs.Text = collectDefaultText;
                    this.UseWaitCursor = false;
                    if (pictureCollectStatus != null)
                    {
                        pictureCollectStatus.Visible = false;
                        // The picture box lets go of the spinner, while the spinner itself stays
                        // cached in spinnerImage for the next run.
                        pictureCollectStatus.Image = null;
                    }
                    break;
                case CollectButtonVisualState.Loading:
                    buttonCollectLogs.Enabled = false;
                    buttonCollectLogs.Text = "Sammeln...";
                    this.UseWaitCursor = true;
                    if (pictureCollectStatus != null)
                    {
                        pictureCollectStatus.Size = SpinnerDisplaySize;
                        pictureCollectStatus.Image = spinnerImage;
                        pictureCollectStatus.Visible = true;
                    }
                    break;
            }
            // Repaints the button at once, so the new caption shows even if the UI thread is busy
            // right afterwards.
            buttonCollectLogs.Refresh();
        }

        /// <summary>
        /// Runs the option's PowerShell script on every switch, passing -Status Aktiv when switched
        /// on and Aus when switched off. It runs on the UI thread and waits for powershell.exe to
        /// exit, so the form does not respond until the script ends.
        /// </summary>
        private void ToggleButton_CheckedChanged(object sender, EventArgs e)
        {
            SlidingToggleButton toggle = sender as SlidingToggleButton;
            // IndexOf returns -1 for a sender that is not one of the six option toggles, including
            // a null cast result. The range check below rejects that case.
            int index = Array.IndexOf(toggleButtons, toggle);
            if (index < 0 || index >= scriptPaths.Length)
            {
                if (debugEnabled) MessageBox.Show("Ungültige Option.");
                return;
            }
            string scriptPath = scriptPaths[index];
            if (!File.Exists(scriptPath))
            {
                if (debugEnabled) MessageBox.Show("Skript nicht gefunden: " + scriptPath);
                return;
            }
            string tempScriptPath = null;
            try
            {
                // The script text is read fresh each time, and both placeholders are replaced with
                // the login values. The original file is never written to.
                string scriptContent = File.ReadAllText(scriptPath);
                scriptContent = scriptContent.Replace("##XPUSER##", userName);
                scriptContent = scriptContent.Replace("##XPPASS##", password);

                // Determine the user's desktop folder
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // Each option writes to its own file name, tempScript_{index}.ps1, so two options
                // never share a file. The file is removed again after the script exits or fails.
                tempScriptPath = Path.Combine(desktopPath, $"tempScript_{index}.ps1");

                File.WriteAllText(tempScriptPath, scriptContent);

                string statusValue = toggle.IsChecked ? "Aktiv" : "Aus";
                // Example: switching option 2 on gives -File "<Desktop>\tempScript_2.ps1" -Status
                // "Aktiv". Bypass applies only to this one powershell.exe process.
                string arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{tempScriptPath}\" -Status \"{statusValue}\"";
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(psi))
                {
                    // Standard error is read asynchronously while standard output is read
                    // synchronously. This way neither pipe can fill up and stall the script while
                    // the other is being drained.
                    Task<string> errorRead = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    string error = errorRead.Result;
                    process.WaitForExit();
                    if (debugEnabled)
                    {
                        if (!string.IsNullOrWhiteSpace(error))
                        {
                            MessageBox.Show("PowerShell Fehler:\n" + error);
                        }
                        else
                        {
                            MessageBox.Show("PowerShell Ausgabe:\n" + output);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (debugEnabled) MessageBox.Show("Fehler bei Option '" + optionLabels[index].Text + "': " + ex.Message);
            }
            finally
            {
                // File.Exists returns false for null, so if an exception happens before the path
                // is set, nothing is deleted.
                if (File.Exists(tempScriptPath)) File.Delete(tempScriptPath);
            }
        }

        /// <summary>
        /// Removes tracked ids whose process has exited, cannot be found, or now has a name other
        /// than dumpcap, which means the id was reused by another program. It then reports whether
        /// any remain. The lock is shared with StartWiresharkTraces and StopDumpcapTraces, which
        /// run on the UI thread or the collection worker.
        /// </summary>
        private bool AreWiresharkTracesActive()
        {
            lock (startedDumpcapPids)
            {
                // remove processes that already exited
                startedDumpcapPids.RemoveAll(pid =>
                {
                    try
                    {
                        var p = Process.GetProcessById(pid);
                        return p.HasExited || !p.ProcessName.Equals("dumpcap", StringComparison.OrdinalIgnoreCase);
                    }
                    catch
                    {
                        return true; // process not found -> remove
                    }
                });
                return startedDumpcapPids.Count > 0;
            }
        }

        /// <summary>
        /// Stops every tracked dumpcap process: first with Ctrl+C through TryGracefulStop,
        /// otherwise with Kill, then waits up to 5 s and kills again if needed. Afterwards the list
        /// is cleared in every case, so ids of processes that did not stop are dropped too. The
        /// lock stays held through all the waits, so other users of the list block in the meantime.
        /// Each process can take about 1 s plus 5 s, and a final 1 s sleep follows outside the
        /// lock.
        /// </summary>
        private void StopDumpcapTraces()
        {
            lock (startedDumpcapPids)
            {
                foreach (int pid in startedDumpcapPids.ToList())
                {
                    try
                    {
                        var proc = Process.GetProcessById(pid);
                        // Checks the name again, so a reused id belonging to another program is
                        // never signalled or killed.
                        if (!proc.HasExited && proc.ProcessName.Equals("dumpcap", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // First try to gracefully close dumpcap with proper finalization
                                // This ensures Wireshark can properly close and release the file
                                if (!TryGracefulStop(proc))
                                {
                                    // Reached when attaching failed or the process had not exited
                                    // within the one-second graceful wait.
                                    proc.Kill();
                                }

                                // Wait longer for process to fully terminate and release handles
                                if (!proc.WaitForExit(5000)) // 5 second timeout
                                {
                                    if (debugEnabled) MessageBox.Show($"Dumpcap Process {pid} did not exit within timeout, forcing termination.",
                                        "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    try { proc.Kill(); } catch { }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (debugEnabled) MessageBox.Show($"Error stopping dumpcap process {pid}: {ex.Message}",
                                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                    catch { }
                }
                // Runs even after errors, so the next AreWiresharkTracesActive call reports false
                // until new captures are started.
                startedDumpcapPids.Clear();
            }

            // Additional wait for system to release all file handles
            Thread.Sleep(1000);
        }

        private bool TryGracefulStop(Process process)
        {
            // Attaches this process to the target's console and sends Ctrl+C to that whole console
            // with its own handling switched off. It then waits one second, detaches and restores
            // handling. It returns true only if the target has exited by then. A failed attach or
            // any exception gives false, and the caller then kills the process. AttachConsole
            // fails when this process already has a console.
            try
            {
                // Try to attach to the console of the dumpcap process
                if (AttachConsole((uint)process.Id))
                {
                    // Disable our own Ctrl+C handling temporarily
                    SetConsoleCtrlHandler(null, true);

                    // Send Ctrl+C to the attached console
                    GenerateConsoleCtrlEvent(0, 0); // CTRL_C_EVENT

                    // Wait a bit for graceful shutdown
                    Thread.Sleep(1000);

                    // Detach from the console
                    FreeConsole();

                    // Re-enable our own Ctrl+C handling
                    SetConsoleCtrlHandler(null, false);

                    // HasExited is read right after the one-second wait. A dumpcap that is still
                    // finishing its file at that moment counts as not stopped, and the caller
                    // kills it.
                    return process.HasExited;
                }
            }
            catch
            {
                // Graceful stop failed, will fall back to Kill()
            }

            return false;
        }

        // Hilfsmethode zur Erkennung bestehender Wireshark / dumpcap Dateien in C:\temp
        private bool HasWiresharkFiles()
        {
            // Returns true on the first top-level file with any of the capture extensions, and
            // false when C:\temp is missing. Subfolders are not searched.
            string temp = "C:\\temp";
            if (!Directory.Exists(temp)) return false;
            string[] patterns = new[] { "*.pcap", "*.pcapng", "*.cap" };
            foreach (var p in patterns)
            {
                if (Directory.GetFiles(temp, p).Any()) return true; // mindestens eine vorhanden
            }
            return false;
        }

        // Warten bis alle Wireshark-Dateien zugreifbar sind
        private void WaitForFilesAccessible()
        {
            // Gives each capture file in C:\temp up to ten read attempts, 500 ms apart, about five
            // seconds per file, and returns when every file has opened or used up its attempts.
            // Only IOException counts as locked, and other errors count as accessible. Unlike
            // IsFileLocked, it allows other readers and writers, so an open fails only while
            // another handle refuses read sharing.
            string tempDirectory = "C:\\temp";
            if (!Directory.Exists(tempDirectory)) return;

            string[] filePatterns = { "*.pcapng", "*.pcap", "*.cap" };
            var allFiles = new List<string>();

            foreach (string pattern in filePatterns)
            {
                try
                {
                    string[] files = Directory.GetFiles(tempDirectory, pattern, SearchOption.TopDirectoryOnly);
                    allFiles.AddRange(files);
                }
                catch { } // Ignore directory access errors
            }

            foreach (string file in allFiles)
            {
                int attempts = 0;
                while (attempts < 10) // Max 10 attempts = 5 seconds
                {
                    try
                    {
                        // Try to open file to check if it's still locked
                        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            // Datei erfolgreich geöffnet - ist freigegeben
                            break;
                        }
                    }
                    catch (IOException)
                    {
                        // File is locked, wait and retry
                        Thread.Sleep(500);
                        // Counts only failed, locked opens. The tenth failure ends the loop and
                        // shows the warning when debug is on.
                        attempts++;

                        if (attempts >= 10 && debugEnabled)
                        {
                            MessageBox.Show("Warning: File " + Path.GetFileName(file) + " may still be locked.",
                                "File Access Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                    catch
                    {
                        // Other access errors - assume accessible
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Checks only the six option toggles. The capture toggle is not in toggleButtons and never
        /// counts here.
        /// </summary>
        private bool IsAnyToggleActive()
        {
            if (toggleButtons == null) return false;
            foreach (var t in toggleButtons)
                if (t != null && t.IsChecked) return true;
            return false;
        }

        /// <summary>
        /// The Loading state disables the collect button before the first await, so a second click
        /// cannot start an overlapping collection.
        /// </summary>
        private async void buttonCollectLogs_Click(object sender, EventArgs e)
        {
            await RunCollectLogsWithVisualsAsync();
        }

        // Methode zum Ausführen der Sammlung mit Spinner-Visual und Abschluss-Feedback
        private async Task RunCollectLogsWithVisualsAsync()
        {
            // Shows the loading state, awaits the worker, and in finally returns to Idle whether
            // or not it succeeded. Then, when debug is on, it shows the collected debug lines and
            // the error. The await resumes on the UI thread, so these message boxes and state
            // changes run there.
            UpdateCollectButtonState(CollectButtonVisualState.Loading);
            var sw = Stopwatch.StartNew();
            LogCollectResult result = null;
            try
            {
                result = await CollectLogsCoreAsync();
            }
            finally
            {
                sw.Stop();
                if (result != null && result.Success)
                {
                    // Beim Abschluss wieder Idle-Status
                    UpdateCollectButtonState(CollectButtonVisualState.Idle);
                }
                else
                {
                    UpdateCollectButtonState(CollectButtonVisualState.Idle);
                }

                // The worker collects its debug lines, and they are shown here in one box instead
                // of one box per step.
                if (debugEnabled && result?.AggregatedDebugMessages != null && result.AggregatedDebugMessages.Count > 0)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("Debug-Ausgaben (gesammelt):");
                    foreach (var line in result.AggregatedDebugMessages)
                        sb.AppendLine(line);
                    MessageBox.Show(sb.ToString(), "Debug", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // A failure with no Error set, such as a missing collect script, shows nothing
                // here. Its reason appears only in the debug lines.
                if (result != null && !result.Success && result.Error != null)
                {
                    if(debugEnabled) MessageBox.Show("Fehler beim Sammeln: " + result.Error.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// The worker in CollectLogsCoreAsync fills this, and the UI thread reads it after the
        /// await. Success stays false unless the ZIP was written, and ZipPath is set only together
        /// with it.
        /// </summary>
        private class LogCollectResult
        {
            public bool Success;
            public string ZipPath;
            public Exception Error;
            public List<string> AggregatedDebugMessages = new List<string>();
        }

        // Methode zum eigentlichen Sammelprozess in einem Hintergrund-Task
        private Task<LogCollectResult> CollectLogsCoreAsync()
        {
            // The whole collection runs on a thread-pool thread. Toggles on the form are switched
            // through Invoke, so their handlers run on the UI thread, and the result is handed back
            // to the UI continuation in RunCollectLogsWithVisualsAsync.
            return Task.Run(async () =>
            {
                // Runs these steps in order: fresh staging folder, capture toggle off, capture
                // files copied into staging, collect script, option toggles 0 to 2 off, system
                // info, event log, DialParams file, telephony logs, then the ZIP built from
                // staging. The ZIP holds only what was copied to staging, not the whole of
                // C:\temp. The finally block removes the credential script copy and the staging
                // folder on every path, including the early return for a missing script.
                var result = new LogCollectResult();
                var debugLines = result.AggregatedDebugMessages;

                string scriptPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "LoggingScripte", "get-wapasoko.ps1");
                string tempDirectory = "C:\\temp";
                // A fixed path shared with buttonSendToFtpBuddy_Click, which sends whatever ZIP is
                // there. Each successful run replaces it.
                string zipFilePath = Path.Combine(tempDirectory, "CollectedLogs.zip");
                // Holds the credentials; removed in the finally below, also when the script fails.
                string tempScriptPath = Path.Combine(tempDirectory, "temp_get-wapasoko.ps1");
                // A new GUID per run gives each collection its own empty folder in the user temp
                // directory: LogBuddy_Staging_ followed by 32 hex digits.
                string stagingDir = Path.Combine(Path.GetTempPath(), $"LogBuddy_Staging_{Guid.NewGuid():N}");

                bool wasWiresharkToggleActive = false;
                // Read before any toggle is switched off below, so the event-log decision reflects
                // the toggles as they were at the click.
                bool anyToggleActiveAtClick = IsAnyToggleActive();

                try
                {
                    // Neues sauberes Staging-Verzeichnis erstellen
                    System.IO.Directory.CreateDirectory(stagingDir);
                    debugLines.Add($"Staging-Verzeichnis erstellt: {stagingDir}");

                    // Wireshark-Toggle ausschalten bevor Skript erstellen
                    this.Invoke(new MethodInvoker(() =>
                    {
                        // Read and changed on the UI thread. Invoke blocks the worker until this
                        // lambda finishes, so wasWiresharkToggleActive is set before the check
                        // below reads it.
                        wasWiresharkToggleActive = toggleWiresharkTraces != null && toggleWiresharkTraces.IsChecked;
                        if (wasWiresharkToggleActive)
                        {
                            toggleWiresharkTraces.IsChecked = false;
                        }
                    }));

                    // Wireshark-Traces stoppen falls aktiv
                    if (wasWiresharkToggleActive)
                    {
                        debugLines.Add($"Wireshark-Toggle war aktiv - starte Capture-Stopp und Datei-Sicherung");
                        // Stops any dumpcap ids still tracked, from the worker thread. With an
                        // empty list, only the one-second sleep inside runs.
                        StopDumpcapTraces();
                        // Three more seconds before copying, so stopped captures can release their
                        // files. SecureCopyWiresharkFiles still checks each file for locks.
                        await System.Threading.Tasks.Task.Delay(3000);

                        // Wireshark-Dateien sicher in Staging kopieren
                        string wiresharkStagingDir = Path.Combine(stagingDir, "Wireshark");
                        System.IO.Directory.CreateDirectory(wiresharkStagingDir);
                        // Capture files are copied into staging before the collect script runs.
                        int wiresharkCopied = await SecureCopyWiresharkFiles(tempDirectory, wiresharkStagingDir, debugLines);
                        debugLines.Add($"Wireshark: {wiresharkCopied} Dateien gesichert nach Staging");
                    }
                    else if (HasWiresharkFiles())
                    {
                        // Capture files left from earlier runs are taken as well, even when the
                        // capture toggle was off at the click.
                        debugLines.Add("Vorhandene Wireshark-Dateien erkannt - sichere diese");
                        string wiresharkStagingDir = Path.Combine(stagingDir, "Wireshark");
                        System.IO.Directory.CreateDirectory(wiresharkStagingDir);

                        await System.Threading.Tasks.Task.Delay(1000);
                        int wiresharkCopied = await SecureCopyWiresharkFiles(tempDirectory, wiresharkStagingDir, debugLines);
                        debugLines.Add($"Wireshark: {wiresharkCopied} Dateien gesichert");
                    }

                    // PowerShell-Skript ausführen (sammelt Daten in C:\temp)
                    if (!File.Exists(scriptPath))
                    {
                        debugLines.Add("PS Skript nicht gefunden: " + scriptPath);
                        // Returning here still runs the finally block, which removes the staging
                        // folder.
                        return result; // Erfolg false hier
                    }

                    if (!Directory.Exists(tempDirectory))
                    {
                        // C:\temp may not exist yet when no capture has run, and the credential
                        // script copy below is written there.
                        Directory.CreateDirectory(tempDirectory);
                    }

                    string scriptContent = File.ReadAllText(scriptPath);
                    scriptContent = scriptContent.Replace("##XPUSER##", userName);
                    scriptContent = scriptContent.Replace("##XPPASS##", password);
                    File.WriteAllText(tempScriptPath, scriptContent);

                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + tempScriptPath + "\"",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                    using (Process process = Process.Start(psi))
                    {
                        Task<string> errorRead = process.StandardError.ReadToEndAsync();
                        string output = process.StandardOutput.ReadToEnd();
                        string error = errorRead.Result;
                        // The collect script must finish before anything is copied from C:\temp
                        // below.
                        process.WaitForExit();
                        if (debugEnabled)
                        {
                            if (!string.IsNullOrWhiteSpace(error)) debugLines.Add("PS Fehler: " + error);
                            else debugLines.Add("PS Output: " + output);
                        }
                    }

                    // Switches option toggles 0 to 2 off on the UI thread and waits about 2.1 s.
                    // Its result decides whether telephony logs are included.
                    bool includeTelephonyLogs = PrepareTelephonyLogsForCollection();

                    // ===== ALLE DATEN INS STAGING KOPIEREN =====
                    
                    // SystemInfo
                    string systemInfoFilePath = Path.Combine(stagingDir, "SystemInfo.txt");
                    // Written straight into staging. If this throws, the catch below ends the run.
                    await SystemInfoHelper.CreateSystemInfoFile(systemInfoFilePath);
                    debugLines.Add("SystemInfo.txt erstellt");

                    // EventLog (nur wenn mindestens ein Toggle aktiv war)
                    if (anyToggleActiveAtClick)
                    {
                        // The event log is exported only when an option toggle was on at click
                        // time. An export failure is logged and the collection goes on.
                        string eventLogFilePath = Path.Combine(stagingDir, "ApplicationEventLog.evtx");
                        try
                        {
                            // CollectApplicationEventLog passes export failures on, including a
                            // non-zero wevtutil exit code, so they are logged here as errors.
                            CollectApplicationEventLog(eventLogFilePath);
                            debugLines.Add("EventLog gesammelt");
                        }
                        catch (Exception evEx)
                        {
                            debugLines.Add("EventLog Fehler: " + evEx.Message);
                        }
                    }

                    // CALBEREL_DialParams
                    string dialParamsSource = Path.Combine(tempDirectory, "CALBEREL_DialParams.txt");
                    // The DialParams text file is the only item taken from C:\temp after the
                    // script has run, and only if it exists.
                    if (File.Exists(dialParamsSource))
                    {
                        string dialParamsDest = Path.Combine(stagingDir, "CALBEREL_DialParams.txt");
                        File.Copy(dialParamsSource, dialParamsDest, true);
                        debugLines.Add("CALBEREL_DialParams.txt kopiert");
                    }

                    // Telephony Logs (nur wenn angefordert)
                    if (includeTelephonyLogs)
                    {
                        // The whole folder, subfolders included, is copied into Telephony_Log
                        // inside staging. A missing folder is only logged.
                        string logDirectory = @"C:\Program Files\CALBEREL\XPhone Connect Server\Telephony\Log";
                        if (Directory.Exists(logDirectory))
                        {
                            string telephonyStagingDir = Path.Combine(stagingDir, "Telephony_Log");
                            CopyDirectory(logDirectory, telephonyStagingDir);
                            debugLines.Add("Telephony Logs kopiert");
                        }
                        else
                        {
                            debugLines.Add("Telephony Log-Verzeichnis nicht gefunden.");
                        }
                    }

                    // ZIP aus Staging erstellen statt direkt aus C:\temp
                    if (System.IO.File.Exists(zipFilePath))
                    {
                        // Removes a ZIP left by an earlier run. If this deletion fails,
                        // CreateFromDirectory below throws because the target exists, and the run
                        // ends with Error set.
                        try { System.IO.File.Delete(zipFilePath); } catch { }
                    }
                    
                    debugLines.Add("Erstelle ZIP aus Staging-Verzeichnis...");
                    // With includeBaseDirectory false, the staging contents sit at the archive
                    // root, for example SystemInfo.txt and Wireshark\name.pcapng, with no staging
                    // folder name above them.
                    ZipFile.CreateFromDirectory(stagingDir, zipFilePath, CompressionLevel.Optimal, false);
                    debugLines.Add("ZIP erfolgreich erstellt: " + zipFilePath);

                    result.Success = true;
                    result.ZipPath = zipFilePath;
                }
                catch (Exception ex)
                {
                    // An exception from any step ends the run here with Success false. Nothing is
                    // retried.
                    result.Error = ex;
                    debugLines.Add("Ausnahme: " + ex.Message);
                    debugLines.Add("StackTrace: " + ex.StackTrace);
                }
                finally
                {
                    try { File.Delete(tempScriptPath); } catch { }
                    // Staging-Verzeichnis aufräumen
                    try
                    {
                        // A failure to remove staging is only logged, and the folder then stays in
                        // the temp directory.
                        if (System.IO.Directory.Exists(stagingDir))
                        {
                            System.IO.Directory.Delete(stagingDir, true);
                            debugLines.Add("Staging-Verzeichnis bereinigt");
                        }
                    }
                    catch (Exception cleanEx)
                    {
                        debugLines.Add("Fehler beim Bereinigen von Staging: " + cleanEx.Message);
                    }
                }

                return result;
            });
        }

        /// <summary>
        /// Exports the Application event log to filePath with wevtutil epl, appending .evtx if it
        /// is missing, so "report" becomes "report.evtx". It waits for wevtutil to exit and treats
        /// a non-zero exit code as failure, using the captured standard error as the message.
        /// </summary>
        private void CollectApplicationEventLog(string filePath)
        {
            try
            {
                if (!filePath.EndsWith(".evtx", StringComparison.OrdinalIgnoreCase))
                {
                    filePath += ".evtx";
                }
                string command = $"epl Application \"{filePath}\"";
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "wevtutil",
                    Arguments = command,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(psi))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        // The catch block below shows this exception (with debug on) and passes
                        // it on to the caller.
                        throw new Exception("Fehler beim Exportieren des Eventlogs: " + error);
                    }
                }
            }
            catch (Exception ex)
            {
                if (debugEnabled) MessageBox.Show("Fehler: Das Eventlog konnte nicht am Zielort gespeichert werden.\nDetails: " + ex.Message,
                    "Fehler beim Speichern des Eventlogs", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // throw; passes on the same exception with its original stack, so the caller's
                // catch handles start failures and exit-code failures alike.
                throw;
            }
        }

        /// <summary>
        /// Every change sets debugEnabled and then confirms the new setting in a message box, shown
        /// whatever the flag's value.
        /// </summary>
        private void checkBoxDebugSettings_CheckedChanged(object sender, EventArgs e)
        {
            debugEnabled = ((CheckBox)sender).Checked;
            MessageBox.Show(debugEnabled ? "Debugmeldungen aktiviert." : "Debugmeldungen deaktiviert.",
                "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Sends the ZIP at the fixed path. The sender program's path is read from a current-user
        /// registry value at each click and must name an existing file. The program is started with
        /// --file followed by the quoted ZIP path.
        /// </summary>
        private void buttonSendToFtpBuddy_Click(object sender, EventArgs e)
        {
            string fileToSend = Path.Combine("C:\\temp", "CollectedLogs.zip");
            if (File.Exists(fileToSend))
            {
                string ftpBuddyExe = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\CALBEREL\FTP-Buddy", "InstallPath", null) as string;
                if (!string.IsNullOrEmpty(ftpBuddyExe) && File.Exists(ftpBuddyExe))
                {
                    Process.Start(ftpBuddyExe, string.Format("--file \"{0}\"", fileToSend));
                }
                else
                {
                    MessageBox.Show("FTP Buddy ist nicht installiert oder der Installationspfad ist ungültig.",
                        "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                MessageBox.Show(string.Format("Die zu sendende Datei ({0}) wurde nicht gefunden.", fileToSend),
                    "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Checks whether the current Windows identity is in the built-in Administrators role.
        /// </summary>
        private void CheckAdminPrivileges()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Enables the send button only when the registry value names an existing file. Otherwise
        /// it builds a modal dialog in code that explains this and links to a download page.
        /// ftpBuddyMessageShown limits the dialog to one appearance per form.
        /// </summary>
        private void CheckFtpBuddyInstallation()
        {
            string ftpBuddyPath = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\CALBEREL\FTP-Buddy", "InstallPath", null) as string;
            if (buttonSendToFtpBuddy != null)
            {
                bool isInstalled = !string.IsNullOrEmpty(ftpBuddyPath) && File.Exists(ftpBuddyPath);
                buttonSendToFtpBuddy.Enabled = isInstalled;
                if (!isInstalled && !ftpBuddyMessageShown)
                {
                    ftpBuddyMessageShown = true;
                    Form customMessageForm = new Form
                    {
                        Text = "FTP-Buddy nicht installiert",
                        AutoSize = true,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink,
                        StartPosition = FormStartPosition.CenterScreen,
                        FormBorderStyle = FormBorderStyle.FixedDialog,
                        MaximizeBox = false,
                        MinimizeBox = false
                    };
                    Label label = new Label
                    {
                        Text = "Mit unserem FTP-Buddy können Sie Logfiles gesammelt übertragen.\n" +
                        "Unterstützt: .7z, .rar, .zip.\n" +
                        "Aktuell nicht installiert. Laden Sie ihn über unsere Webtools herunter:",
                        AutoSize = true,
                        Padding = new Padding(10),
                        TextAlign = ContentAlignment.MiddleLeft
                    };
                    LinkLabel linkLabel = new LinkLabel
                    {
                        Text = "https://webtools.example/ftpbuddy",
                        AutoSize = true,
                        Padding = new Padding(10),
                        TextAlign = ContentAlignment.MiddleCenter
                    };
                    // Opens the address through the shell, which hands it to the default handler
                    // for web links.
                    linkLabel.Click += (s, e2) =>
                    {
                        Process.Start(new ProcessStartInfo("https://webtools.example/ftpbuddy") { UseShellExecute = true });
                    };
                    Button okButton = new Button
                    {
                        Text = "Schließen",
                        DialogResult = DialogResult.OK,
                        Dock = DockStyle.Bottom
                    };
                    FlowLayoutPanel panelLayout = new FlowLayoutPanel
                    {
                        Dock = DockStyle.Fill,
                        AutoSize = true,
                        FlowDirection = FlowDirection.TopDown
                    };
                    panelLayout.Controls.Add(label);
                    panelLayout.Controls.Add(linkLabel);
                    panelLayout.Controls.Add(okButton);
                    customMessageForm.Controls.Add(panelLayout);
                    // AcceptButton and the button's DialogResult let either Enter or a click close
                    // the dialog.
                    customMessageForm.AcceptButton = okButton;
                    customMessageForm.ShowDialog();
                }
            }
        }

        // Helper function to copy directories recursively
        private void CopyDirectory(string sourceDir, string destDir)
        {
            // Copies the files first, then recurses into each subfolder, overwriting existing
            // targets, so Log\sub\b.txt ends up as dest\sub\b.txt. Any copy error is passed to the
            // caller, leaving a partial copy.
            Directory.CreateDirectory(destDir);

            foreach (var file in Directory.GetFiles(sourceDir))
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(file));
                File.Copy(file, destFile, true);
            }

            foreach (var directory in Directory.GetDirectories(sourceDir))
            {
                string destSubDir = Path.Combine(destDir, Path.GetFileName(directory));
                CopyDirectory(directory, destSubDir);
            }
        }

        /// <summary>
        /// Builds the three tabs in code. The option table has six labelled toggle rows and a
        /// seventh row for the capture toggle. Row i's toggle is toggleButtons[i] and must match
        /// scriptPaths[i], so reordering the texts means reordering the scripts as well. Only the
        /// capture toggle's handler is attached here. The buttons and spinner sit in a 60 px bottom
        /// flow panel, with top margins of (60 - 40) / 2 = 10 and (60 - 30) / 2 = 15 to centre
        /// them. The Satellite box adds three placeholder text boxes, or removes them by Name.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Size = new Size(850, 570);

            // TableLayoutPanel mit Toggle Buttons – zentral positioniert
            tableLayoutPanel = new TableLayoutPanel();
            string[] optionTexts = new string[]
            {
                "CTI-Telefonie Probleme",
                "SIP-Telefonie Probleme",
                "TeamDesk Probleme",
                "Journal Probleme",
                "Präsenz Probleme",
                "Client Verbindungs Probleme"
            };
            int rowCount = optionTexts.Length;
            toggleButtons = new SlidingToggleButton[rowCount];
            optionLabels = new Label[rowCount];

            tableLayoutPanel.ColumnCount = 2;
            tableLayoutPanel.RowCount = rowCount + 1; // eine zusätzliche Row für Wireshark-Trace Toggle
            tableLayoutPanel.Location = new Point(20, 20);
            tableLayoutPanel.AutoSize = true;
            // Anchor to Top, Left and Right so it can stretch horizontally and center its content
            tableLayoutPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tableLayoutPanel.Padding = new Padding(10);
            tableLayoutPanel.Margin = new Padding(10);
            tableLayoutPanel.Dock = DockStyle.Top;

            for (int i = 0; i < rowCount; i++)
            {
                optionLabels[i] = new Label();
                optionLabels[i].Text = optionTexts[i];
                optionLabels[i].AutoSize = true;
                optionLabels[i].Anchor = AnchorStyles.Left;
                optionLabels[i].Margin = new Padding(5);
                tableLayoutPanel.Controls.Add(optionLabels[i], 0, i);

                toggleButtons[i] = new SlidingToggleButton();
                toggleButtons[i].LeftText = "Aus";
                toggleButtons[i].RightText = "Aktiv";
                toggleButtons[i].Size = new Size(100, 40);
                toggleButtons[i].Anchor = AnchorStyles.Right;
                toggleButtons[i].Margin = new Padding(5);
                tableLayoutPanel.Controls.Add(toggleButtons[i], 1, i);
            }

            // Zusätzliche Zeile für Wireshark-Traces Toggle
            Label labelWiresharkTraces = new Label
            {
                Text = "Wireshark Trace",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(5)
            };
            tableLayoutPanel.Controls.Add(labelWiresharkTraces, 0, rowCount);
            toggleWiresharkTraces = new SlidingToggleButton
            {
                LeftText = "Aus",
                RightText = "Aktiv",
                Size = new Size(100, 40),
                Margin = new Padding(5),
                Anchor = AnchorStyles.Right
            };
            toggleWiresharkTraces.CheckedChanged += toggleWiresharkTraces_CheckedChanged;
            tableLayoutPanel.Controls.Add(toggleWiresharkTraces, 1, rowCount);

            // FlowLayoutPanel für Buttons + Spinner
            panelButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Padding = new Padding(20, 10, 20, 10),
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = false
            };
            // Calculate panel height to accommodate spinner (30px + padding)
            panelButtons.Height = Math.Max(60, SpinnerDisplaySize.Height + panelButtons.Padding.Vertical + 4);

            buttonCollectLogs = new Button
            {
                Text = "Logfiles sammeln",
                AutoSize = true,
                MinimumSize = new Size(150, 40),
                Margin = new Padding(0, (panelButtons.Height - 40) / 2, 12, 0)
            };
            buttonCollectLogs.Click += buttonCollectLogs_Click;
            buttonSendToFtpBuddy = new Button
            {
                Text = "An FTP-Buddy senden",
                AutoSize = true,
                MinimumSize = new Size(150, 40),
                Margin = new Padding(0, (panelButtons.Height - 40) / 2, 12, 0)
            };
            buttonSendToFtpBuddy.Click += buttonSendToFtpBuddy_Click;

            // Initialize the spinner picture box with proper vertical alignment
            pictureCollectStatus = new PictureBox
            {
                Size = SpinnerDisplaySize,
                SizeMode = PictureBoxSizeMode.Zoom,
                Visible = false,
                Margin = new Padding(0, (panelButtons.Height - SpinnerDisplaySize.Height) / 2, 0, 0)
            };

            panelButtons.Controls.Clear();
            panelButtons.Controls.Add(buttonCollectLogs);
            panelButtons.Controls.Add(buttonSendToFtpBuddy);
            panelButtons.Controls.Add(pictureCollectStatus);

            // TabControl erstellen (statt direkt in Form)
            tabControl = new TabControl();
            tabPageLogBuddy = new TabPage("Log Buddy");
            tabPageSettings = new TabPage("Settings");

            // TabPage Log Buddy: TableLayoutPanel und FlowLayoutPanel hinzufügen
            tabPageLogBuddy.Controls.Add(tableLayoutPanel);
            tabPageLogBuddy.Controls.Add(panelButtons);

            // TabPage Settings
            tabPageSettings = new TabPage("Settings");
            var panelLogBuddySettings = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                AutoScroll = true
            };
            var labelLogBuddyTitle = new Label
            {
                Text = "LogBuddy",
                Font = new Font("Arial", 14, FontStyle.Bold),
                Dock = DockStyle.Top,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 10, 10, 10)
            };
            checkBoxDebugSettings = new CheckBox
            {
                Text = "Debugmeldungen aktivieren",
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(20, 5, 5, 5)
            };
            checkBoxDebugSettings.CheckedChanged += checkBoxDebugSettings_CheckedChanged;
            var checkBoxSatellite = new CheckBox
            {
                Text = "Satellite",
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(20, 5, 5, 5),
                Visible = true
            };
            // Add event handler to show or remove the connection textboxes
            checkBoxSatellite.CheckedChanged += (sender, e) =>
            {
                if (checkBoxSatellite.Checked)
                {
                    // Add IP-Adresse, Anmeldename and Passwort textboxes
                    var textBoxIpAddress = new TextBox
                    {
                        Name = "textBoxIpAddress",
                        Dock = DockStyle.Top,
                        Margin = new Padding(20, 5, 5, 5),
                        ForeColor = Color.Gray,
                        Text = "IP-Adresse"
                    };
                    textBoxIpAddress.GotFocus += (s, ev) =>
                    {
                        if (textBoxIpAddress.Text == "IP-Adresse")
                        {
                            textBoxIpAddress.Text = "";
                            textBoxIpAddress.ForeColor = Color.Black;
                        }
                    };
                    textBoxIpAddress.LostFocus += (s, ev) =>
                    {
                        if (string.IsNullOrWhiteSpace(textBoxIpAddress.Text))
                        {
                            textBoxIpAddress.Text = "IP-Adresse";
                            textBoxIpAddress.ForeColor = Color.Gray;
                        }
                    };

                    var textBoxUsername = new TextBox
                    {
                        Name = "textBoxUsername",
                        Dock = DockStyle.Top,
                        Margin = new Padding(20, 5, 5, 5),
                        ForeColor = Color.Gray,
                        Text = "Anmeldename"
                    };
                    textBoxUsername.GotFocus += (s, ev) =>
                    {
                        if (textBoxUsername.Text == "Anmeldename")
                        {
                            textBoxUsername.Text = "";
                            textBoxUsername.ForeColor = Color.Black;
                        }
                    };
                    textBoxUsername.LostFocus += (s, ev) =>
                    {
                        if (string.IsNullOrWhiteSpace(textBoxUsername.Text))
                        {
                            textBoxUsername.Text = "Anmeldename";
                            textBoxUsername.ForeColor = Color.Gray;
                        }
                    };

                    var textBoxPassword = new TextBox
                    {
                        Name = "textBoxPassword",
                        Dock = DockStyle.Top,
                        Margin = new Padding(20, 5, 5, 5),
                        ForeColor = Color.Gray,
                        Text = "Passwort",
                        UseSystemPasswordChar = true
                    };
                    textBoxPassword.GotFocus += (s, ev) =>
                    {
                        if (textBoxPassword.Text == "Passwort")
                        {
                            textBoxPassword.Text = "";
                            textBoxPassword.ForeColor = Color.Black;
                        }
                    };
                    textBoxPassword.LostFocus += (s, ev) =>
                    {
                        if (string.IsNullOrWhiteSpace(textBoxPassword.Text))
                        {
                            textBoxPassword.Text = "Passwort";
                            textBoxPassword.ForeColor = Color.Gray;
                        }
                    };

                    panelLogBuddySettings.Controls.Add(textBoxPassword);
                    panelLogBuddySettings.Controls.Add(textBoxUsername);
                    panelLogBuddySettings.Controls.Add(textBoxIpAddress);
                }
                else
                {
                    // Remove the connection textboxes if present
                    var controlsToRemove = panelLogBuddySettings.Controls
                        .Cast<Control>()
                        .Where(c => c.Name == "textBoxIpAddress" || c.Name == "textBoxUsername" || c.Name == "textBoxPassword")
                        .ToList();
                    foreach (var control in controlsToRemove)
                    {
                        panelLogBuddySettings.Controls.Remove(control);
                    }
                }
            };
            panelLogBuddySettings.Controls.Add(checkBoxDebugSettings);
            panelLogBuddySettings.Controls.Add(checkBoxSatellite);

            // Vorhandene Controls entfernen
            tabPageSettings.Controls.Clear();
            tabPageSettings.Controls.Add(panelLogBuddySettings);

            // TabPages zum TabControl hinzufügen
            tabControl.Dock = DockStyle.Fill;
            tabControl.TabPages.Add(tabPageLogBuddy);
            tabControl.TabPages.Add(tabPageSettings);
            // TabPage Information
            tabPageInformation = new TabPage("Informationen");
            var panelInformation = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                AutoScroll = true
            };
            var labelInformationText = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(10, 20, 10, 0),
                Text = "Bei Auswahl \"Logfiles sammeln\" werden folgende System-Informationen zusätzlich erfasst und an uns übermittelt:\n" +
                        "- CPU Kerne\n- Arbeitsspeicher\n- System-ID\n- XPhone Connect Server Version\n- XPhone Connect Client Version auf dem XPhone Server (sofern installiert)\n" +
                        "- XCC lokal oder ausgelagert\n- Wurde der XPhone Connect Server auf einem Domänen Controller installiert?\n- Wurde der XPhone Connect Server auf einem Terminal Server installiert?\n" +
                        "- XCapi Version (sofern installiert)\n- Windows Version\n- Dienstekonto (sofern konfiguriert)\n- Wann wurden die letzten Windows Updates installiert?\n- Wurde der Server über ein Inplace Upgrade upgedatet?\n" +
                        "- Alle konfigurierten und aktiven Netzwerkkarten inkl. Angaben zu IP-Adressen\n\n" +
                        "Dies funktioniert nur, sofern das Tool auf dem XPhone Server ausgeführt wird."
            };
            panelInformation.Controls.Add(labelInformationText);
            var labelLogBuddyVersion = new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(10, 10, 10, 10),
                Text = "LogBuddy Version: Beta"
            };
            panelInformation.Controls.Add(labelLogBuddyVersion);
            tabPageInformation.Controls.Add(panelInformation);
            tabControl.TabPages.Add(tabPageInformation);

            // TabControl zur Hauptform hinzufügen
            this.Controls.Add(tabControl);
            var infoBtn = new Button
            {
                Text = "Info",
                Size = new Size(75, 23),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(tabPageSettings.Width - 95, 10)
            };
            infoBtn.Click += infoButton_Click;

            var versionLabel = new Label
            {
                Text = "Version: Beta",
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                AutoSize = true,
                Location = new Point(tabPageSettings.Width - 120, tabPageSettings.Height - 30)
            };

            tabPageSettings.Controls.Add(infoBtn);
            tabPageSettings.Controls.Add(versionLabel);
            tabPageSettings.Controls.SetChildIndex(infoBtn, 0);
            tabPageSettings.Controls.SetChildIndex(versionLabel, 0);

            var lblHinweis = new Label
            {
                Text = "Hinweis: Dieses Programm befindet sich aktuell in der Beta-Phase und kann noch Fehler enthalten.\nDerzeit ist das Tool nur für einen Server mit lokalen XCC freigegeben.",
                AutoSize = true,
                ForeColor = Color.Red,
                Font = new Font("Arial", 10, FontStyle.Italic),
                Dock = DockStyle.Top,
                Padding = new Padding(10, 10, 10, 10),
                TextAlign = ContentAlignment.MiddleCenter
            };
            tabPageLogBuddy.Controls.Add(lblHinweis);
            tabPageLogBuddy.Controls.SetChildIndex(lblHinweis, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void infoButton_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Bei Auswahl \"Diagnosedaten übermitteln\" werden zusätzliche Systeminformationen gesammelt (CPU, RAM, Versionen, Netzwerk etc.).",
                "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Finds dumpcap through the Wireshark key in the 32-bit registry view and lists interfaces
        /// with -D. It test-captures 5 s on each interface to find those with traffic. It then
        /// starts one ring-buffer capture per active interface into C:\temp and records each
        /// process id. The tests run one after another on the calling thread, so four interfaces
        /// take about 20 s before any capture starts. A missing install, a failed listing, no
        /// interfaces or no traffic end it early with a message, even with debug off.
        /// </summary>
        private void StartWiresharkTraces(object sender, EventArgs e)
        {
            try
            {
                // Wireshark-Installationspfad über Registry ermitteln
                string wiresharkInstallDir = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Wireshark",
                    "InstallDir",
                    null) as string;

                if (string.IsNullOrEmpty(wiresharkInstallDir))
                {
                    MessageBox.Show("Der Installationspfad von Wireshark konnte nicht gefunden werden.",
                                    "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Dumpcap-Pfad vorbereiten
                string dumpcapPath = Path.Combine(wiresharkInstallDir, "dumpcap.exe");
                if (!File.Exists(dumpcapPath))
                {
                    MessageBox.Show("Die Datei dumpcap.exe wurde nicht gefunden.",
                                    "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Interfaces auflisten
                var listStartInfo = new ProcessStartInfo
                {
                    FileName = dumpcapPath,
                    Arguments = "-D",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                // Liste für jedes Interface: (Index, DisplayName, FriendlyName)
                var interfaceDetails = new List<(string Index, string DisplayName, string FriendlyName)>();

                using (Process process = Process.Start(listStartInfo))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    string errorText = process.StandardError.ReadToEnd();
                    process.WaitForExit();

                    if (debugEnabled)
                    {
                        MessageBox.Show("Dumpcap -D stdout:\n" + output + "\n---\nstderr:\n" + errorText,
                            "Debug", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    // The listing fails only when the exit code is non-zero and nothing was
                    // printed. Output that comes with a non-zero exit code is still parsed.
                    if (process.ExitCode != 0 && string.IsNullOrWhiteSpace(output))
                    {
                        MessageBox.Show("Fehler beim Auflisten der Interfaces:\n" + errorText,
                                        "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    // Robust parsen: Jede Zeile beginnt mit Nummer + Punkt.
                    // Beispiele:
                    // 1. \Device\NPF_{GUID} (Ethernet0)
                    // 2. \Device\NPF_Loopback (Loopback Pseudo-Interface 1)
                    var split = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var raw in split)
                    {
                        // Example: "1. \Device\NPF_{...} (Ethernet0)" gives index "1", the trimmed
                        // line as display text and "Ethernet0" as friendly name. Lines with no
                        // dot, or with a dot as the first character, are skipped.
                        int dot = raw.IndexOf('.');
                        if (dot > 0)
                        {
                            // The index is whatever comes before the first dot. It is passed to -i
                            // as it stands and never parsed as a number.
                            string idxPart = raw.Substring(0, dot).Trim();
                            if (string.IsNullOrEmpty(idxPart)) continue;

                            string friendlyName = ExtractFriendlyName(raw);
                            interfaceDetails.Add((idxPart, raw.Trim(), friendlyName));
                        }
                    }
                }

                if (interfaceDetails.Count == 0)
                {
                    MessageBox.Show("Keine Interfaces gefunden.",
                        "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Traffic-Test für jede Instanz
                var activeInterfaceInstances = new List<(string Index, string FriendlyName)>();
                var captureErrors = new List<string>();

                foreach (var iface in interfaceDetails)
                {
                    // Each test writes to its own file in the user temp folder, named from the
                    // interface index and a GUID, so repeated tests do not collide.
                    string testOutPath = Path.Combine(
                        Path.GetTempPath(),
                        $"dumpcap_{iface.Index}_{Guid.NewGuid():N}.pcapng"
                    );

                    // duration:5 makes dumpcap stop by itself after five seconds, which bounds
                    // each test.
                    var captureArgs = $"-i {iface.Index} -a duration:5 -w \"{testOutPath}\"";

                    var captureStartInfo = new ProcessStartInfo
                    {
                        FileName = dumpcapPath,
                        Arguments = captureArgs,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                    int? packetCount = null;
                    string traceError = "";

                    try
                    {
                        using (Process captureProc = Process.Start(captureStartInfo))
                        {
                            string traceOutput = captureProc.StandardOutput.ReadToEnd();
                            traceError = captureProc.StandardError.ReadToEnd();
                            captureProc.WaitForExit();

                            // Both streams are combined, so the summary line is found on either
                            // one.
                            string output = (traceOutput + "\n" + traceError).Trim();

                            if (debugEnabled)
                            {
                                MessageBox.Show($"Interface {iface.FriendlyName} (ID {iface.Index}) Output:\n" + output,
                                               "Debug Capture", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }

                            // Deutsch & Englisch
                            foreach (var l in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                var trimmed = l.Trim();
                                // Summaries in English and German are recognised. "Packets
                                // captured: 123" splits at ':' into " 123", whose first word
                                // parses to 123. A line that does not parse lets the search go on.
                                if (trimmed.StartsWith("Packets captured:", StringComparison.OrdinalIgnoreCase)
                                    || trimmed.StartsWith("Erfasste Pakete:", StringComparison.OrdinalIgnoreCase))
                                {
                                    var parts = trimmed.Split(':');
                                    if (parts.Length > 1 && int.TryParse(parts[1].Trim().Split(' ')[0], out int cnt))
                                    {
                                        packetCount = cnt;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception startEx)
                    {
                        captureErrors.Add($"{iface.FriendlyName} (ID {iface.Index}): Start fehlgeschlagen ({startEx.Message})");
                        continue;
                    }

                    // Fallback: Dateigröße prüfen falls Maschinen keine Summen-Zeile gedruckt haben
                    if (!packetCount.HasValue)
                    {
                        try
                        {
                            if (File.Exists(testOutPath))
                            {
                                var len = new FileInfo(testOutPath).Length;
                                // Used when no count was printed: a file larger than 250 bytes
                                // counts as one packet, and anything up to 250 bytes as none. Only
                                // zero versus non-zero matters below.
                                packetCount = len > 250 ? 1 : 0; // simple heuristic
                            }
                            else
                            {
                                // No file plus some stderr text is recorded as an error. No file
                                // with empty stderr counts as no traffic.
                                if (!string.IsNullOrWhiteSpace(traceError))
                                {
                                    captureErrors.Add($"{iface.FriendlyName} (ID {iface.Index}): Keine Datei erzeugt. STDERR: {traceError}");
                                    continue;
                                }
                                packetCount = 0;
                            }
                        }
                        catch (Exception fileEx)
                        {
                            captureErrors.Add($"{iface.FriendlyName} (ID {iface.Index}): Dateiprüfung fehlgeschlagen ({fileEx.Message})");
                            continue;
                        }
                    }

                    // A count that is still missing reads as 0, so that interface is not captured.
                    if (packetCount.GetValueOrDefault() > 0)
                    {
                        activeInterfaceInstances.Add((iface.Index, iface.FriendlyName));
                    }

                    // Reached after every completed test, so each one's temp file is removed
                    // whether or not it had traffic.
                    try { if (File.Exists(testOutPath)) File.Delete(testOutPath); } catch { }
                }

                // With no active interface, the outcome depends on the errors. None gives an
                // information box, and some give an error box listing them. Either way no capture
                // starts.
                if (activeInterfaceInstances.Count == 0 && captureErrors.Count == 0)
                {
                    MessageBox.Show("Es wurden keine Interfaces mit Traffic gefunden.", "Information",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (activeInterfaceInstances.Count == 0 && captureErrors.Count > 0)
                {
                    MessageBox.Show("Nur Fehler beim Test-Capture aufgetreten:\n" + string.Join("\n", captureErrors),
                                    "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Zielverzeichnis
                string targetDir = @"C:\temp";
                try
                {
                    Directory.CreateDirectory(targetDir);
                }
                catch (Exception dirEx)
                {
                    MessageBox.Show("Zielverzeichnis konnte nicht erstellt werden: " + dirEx.Message,
                                    "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var startedInstances = new List<string>();

                foreach (var act in activeInterfaceInstances)
                {
                    // Example: friendly name "Ethernet 2" started at 14:03:27 gives
                    // C:\temp\Ethernet_2_140327.pcapng.
                    string safeBase = SanitizeFileName(act.FriendlyName);

                    string timeSuffix = DateTime.Now.ToString("HHmmss");
                    string outputFile = Path.Combine(targetDir, $"{safeBase}_{timeSuffix}.pcapng");

                    // Ringpuffer mit 500 MB pro Datei (Angabe in kB)
                    var args = $"-i {act.Index} " +
                               $"-b filesize:512000 " +
                               $"-w \"{outputFile}\"";

                    // filesize is given in kilobytes: 512000 / 1024 = 500 MB per file. Without a
                    // file-count limit, dumpcap keeps starting new files. Its output is not
                    // redirected and is never read.
                    var psi = new ProcessStartInfo
                    {
                        FileName = dumpcapPath,
                        Arguments = args,
                        UseShellExecute = false,
                        RedirectStandardOutput = false,
                        RedirectStandardError = false,
                        CreateNoWindow = true
                    };

                    try
                    {
                        var proc = Process.Start(psi);
                        if (proc != null)
                        {
                            lock (startedDumpcapPids)
                            {
                                // The id is added under the shared lock, so the worker's
                                // StopDumpcapTraces and AreWiresharkTracesActive see it.
                                startedDumpcapPids.Add(proc.Id);
                            }
                        }
                        // Recorded as started once Process.Start has returned without throwing.
                        startedInstances.Add($"{act.FriendlyName} => {outputFile} (500MB Ringpuffer)");
                    }
                    catch (Exception capEx)
                    {
                        captureErrors.Add($"{act.FriendlyName} (ID {act.Index}): Trace-Start fehlgeschlagen ({capEx.Message})");
                    }
                }

                var summary = new StringBuilder();
                summary.AppendLine($"Trace(s) gestartet für {startedInstances.Count} Interface(s).");
                summary.AppendLine($"Ziel: {targetDir}");
                summary.AppendLine("Dateinamen enthalten den Interface-Namen und Startuhrzeit (HHmmss).");
                summary.AppendLine("Neuer Datei-Roll alle 500 MB (Ringpuffer ohne Limit).");
                summary.AppendLine();
                if (startedInstances.Count > 0)
                {
                    summary.AppendLine("Gestartet:");
                    foreach (var si in startedInstances) summary.AppendLine("  " + si);
                }
                if (captureErrors.Count > 0)
                {
                    summary.AppendLine();
                    summary.AppendLine("Fehler:");
                    foreach (var ce in captureErrors) summary.AppendLine("  " + ce);
                }

                if (debugEnabled)
                {
                    // The summary of started captures and errors appears only with debug on.
                    // Otherwise a successful start gives no feedback.
                    MessageBox.Show(summary.ToString(), "Wireshark Trace", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception, for example from the registry read or the -D start,
                // ends here with an error box, with or without debug.
                MessageBox.Show("Ein Fehler ist aufgetreten: " + ex.Message,
                                "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Prefers the text inside the last parentheses, then the part after the first dot, then
        /// the whole trimmed line. "2. \Device\NPF_Loopback (Loopback Pseudo-Interface 1)" gives
        /// "Loopback Pseudo-Interface 1", and "5. eth0" gives "eth0". Empty parentheses fall
        /// through to the dot rule.
        /// </summary>
        private static string ExtractFriendlyName(string rawLine)
        {
            // Standard: last pattern in parentheses (....)
            int open = rawLine.LastIndexOf('(');
            int close = rawLine.LastIndexOf(')');
            if (open >= 0 && close > open)
            {
                var inside = rawLine.Substring(open + 1, close - open - 1).Trim();
                if (!string.IsNullOrEmpty(inside))
                    return inside;
            }

            // Fallback: nach dem ersten '.' bis zum Ende
            int dot = rawLine.IndexOf('.');
            // This check stops a line that ends at its only dot, such as "7.", from giving an
            // empty name. It falls through to the whole line "7." instead.
            if (dot > 0 && dot + 1 < rawLine.Length)
            {
                var tail = rawLine.Substring(dot + 1).Trim();
                return tail;
            }

            // Letzter Fallback: ganze Zeile
            return rawLine.Trim();
        }

        /// <summary>
        /// Drops characters not allowed in file names and turns whitespace into underscores. "Local
        /// Area Connection* 2" becomes "Local_Area_Connection_2", since '*' is not allowed. A name
        /// made only of such characters, such as "&lt;&gt;", becomes "Interface".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (var ch in name)
            {
                if (Array.IndexOf(invalid, ch) >= 0) continue;
                sb.Append(char.IsWhiteSpace(ch) ? '_' : ch);
            }
            var result = sb.ToString();
            if (string.IsNullOrEmpty(result)) result = "Interface";
            return result;
        }

        /// <summary>
        /// Called from the collection worker. Each of toggles 0, 1 and 2 that is on gets switched
        /// off on the UI thread through a blocking Invoke. The return value tells the caller
        /// whether to include the telephony log folder.
        /// </summary>
        private bool PrepareTelephonyLogsForCollection()
        {
            bool anyWasActive = false;
            if (toggleButtons == null) return false;
            foreach (int idx in diagnosticToggleIndices)
            {
                // Indices outside the toggle array are skipped, so the index list may name toggles
                // that do not exist.
                if (idx < 0 || idx >= toggleButtons.Length) continue;
                var tb = toggleButtons[idx];
                if (tb != null && tb.IsChecked)
                {
                    anyWasActive = true;
                    this.Invoke(new MethodInvoker(() => tb.IsChecked = false));
                }
            }
            if (anyWasActive)
            {
                int waited = 0;
                // Sleeps in 150 ms steps while less than 2000 ms have passed. After 13 steps the
                // total is 1950, so a 14th runs, giving 2100 ms in all.
                while (waited < 2000)
                {
                    Thread.Sleep(150);
                    waited += 150;
                }
            }
            if (debugEnabled) MessageBox.Show(anyWasActive
                ? "Mindestens ein Diagnose-Toggle war aktiv und wurde deaktiviert. Telephony Logs werden aufgenommen."
                : "Keine der relevanten Diagnose-Toggles war aktiv. Telephony Logs werden NICHT aufgenommen.",
                            "Diagnose-Toggles", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return anyWasActive;
        }

        // Sichere Wireshark-Dateien-Kopierung mit Polling-Überwachung
        private async Task<int> SecureCopyWiresharkFiles(string sourceDir, string destDir, List<string> debugLines)
        {
            // Copies each top-level capture file from sourceDir into destDir under its own name.
            // For each file it waits until the file is unlocked and its size stays the same across
            // 250 ms. Each file gets ten attempts. A locked attempt costs about 1.5 s
            // (IsFileLocked's retries plus 500 ms), and a size change about 250 ms. It returns how
            // many files were copied. Failures for one file go to debugLines and do not stop the
            // others.
            int copiedCount = 0;
            string[] patterns = { "*.pcap", "*.pcapng", "*.cap" };

            try
            {
                // Zunächst alle Dateien finden
                var allFiles = new List<string>();
                foreach (string pattern in patterns)
                {
                    // A missing sourceDir throws here, and the outer handler catches it, so the
                    // method returns 0.
                    string[] files = Directory.GetFiles(sourceDir, pattern);
                    allFiles.AddRange(files);
                }

                if (allFiles.Count == 0)
                {
                    if (debugEnabled) MessageBox.Show("Keine Wireshark-Dateien zum Sichern gefunden.",
                        "Dateisicherung", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }

                if (debugEnabled) MessageBox.Show($"Gefunden: {allFiles.Count} Wireshark-Dateien zum Sichern",
                    "Dateisicherung", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Sichere jede Datei einzeln mit Lock-Überwachung
                foreach (string file in allFiles)
                {
                    try
                    {
                        string fileName = Path.GetFileName(file);
                        string destPath = Path.Combine(destDir, fileName);

                        // Warte bis Datei nicht mehr gesperrt ist
                        int attempts = 0;
                        while (attempts < 10)
                        {
                            // IsFileLocked asks for exclusive access, so any open handle held by
                            // another process counts as locked, even a read-only one.
                            if (IsFileLocked(file))
                            {
                                if (debugEnabled) MessageBox.Show($"Warte auf Freigabe von {fileName} (Versuch {attempts + 1}/10)",
                                    "Datei sichern", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                await Task.Delay(500);
                                attempts++;
                                continue;
                            }

                            // Dateigröße-Stabilität prüfen: Größe sollte konstant sein
                            var fileInfo = new FileInfo(file);
                            // Example: 524288 bytes, then 524288 bytes 250 ms later, passes.
                            // 524288 followed by 530000 uses up an attempt and checks again with
                            // no extra delay.
                            long initialSize = fileInfo.Length;
                            await Task.Delay(250);

                            var fileInfo2 = new FileInfo(file);
                            long finalSize = fileInfo2.Length;

                            if (initialSize != finalSize)
                            {
                                if (debugEnabled) MessageBox.Show($"Datei {fileName} ändert sich noch ({initialSize} -> {finalSize}), warte...",
                                    "Datei sichern", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                attempts++;
                                continue;
                            }

                            // Datei kopieren
                            File.Copy(file, destPath, true);
                            copiedCount++;
                            debugLines.Add($"Wireshark-Datei gesichert: {fileName}");
                            break;
                        }

                        // attempts reaches 10 only when every attempt failed, since a successful
                        // copy leaves the loop with attempts below 10.
                        if (attempts >= 10)
                        {
                            debugLines.Add($"Warnung: {Path.GetFileName(file)} konnte nicht sicher kopiert werden.");
                        }
                        else
                        {
                            if (debugEnabled) MessageBox.Show($"Datei erfolgreich gesichert: {Path.GetFileName(file)} ({copiedCount} von {allFiles.Count})",
                                "Sichern erfolgreich", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    catch (Exception ex)
                    {
                        debugLines.Add($"Fehler beim Sichern von {Path.GetFileName(file)}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                debugLines.Add($"Fehler beim Wireshark-Datei-Sichern: {ex.Message}");
            }

            return copiedCount;
        }

        // Hilfsmethode zur Datei-Lock-Erkennung mit schnellem Test
        private bool IsFileLocked(string filePath)
        {
            // Tries an exclusive read open up to three times, 500 ms apart, so a locked file takes
            // about one second before true is returned. IOException counts as locked, and
            // FileNotFoundException is an IOException, so a missing file also ends up locked.
            // Other exceptions, such as access denied, count as not locked.
            const int maxAttempts = 3;
            for (int i = 0; i < maxAttempts; i++)
            {
                try
                {
                    // Versuche sofortigen exklusiven Zugriff
                    using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        // Wenn wir hier ankommen, ist die Datei nicht gesperrt
                        return false;
                    }
                }
                catch (IOException)
                {
                    // Datei ist gesperrt
                    if (i < maxAttempts - 1)
                    {
                        Thread.Sleep(500); // Kurz warten vor nächstem Versuch
                    }
                }
                catch (Exception)
                {
                    // Andere Zugriffsfehler - als nicht gesperrt behandeln
                    return false;
                }
            }

            // Wenn alle Versuche scheitern, Datei als gesperrt behandeln
            return true;
        }

        /// <summary>
        /// Switching on starts captures synchronously. Any other change stops the tracked dumpcap
        /// processes, which always includes a one-second sleep even when none are running. Both
        /// branches run on the UI thread and block it while they work.
        /// </summary>
        private void toggleWiresharkTraces_CheckedChanged(object sender, EventArgs e)
        {
            if (toggleWiresharkTraces != null && toggleWiresharkTraces.IsChecked)
            {
                // Toggle ist AN: Wireshark-Traces aufrufen
                StartWiresharkTraces(sender, EventArgs.Empty);
            }
            else
            {
                // Toggle ist AUS: Wireshark-Traces stoppen
                StopDumpcapTraces();
                if (debugEnabled) MessageBox.Show("Wireshark Traces gestoppt.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
