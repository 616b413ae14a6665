/*
 * Draws a fixed-size launcher window entirely by hand and drives installs, updates and repairs
 * from it. The buttons are Btn objects kept in one list: the mouse handlers hit-test and click
 * them, and OnPaint draws them over the status text, progress bar and info lines. Every install,
 * update or repair goes through StartRun, which runs an Updater on a background thread while the
 * main and repair buttons stay disabled. The Updater's status and progress callbacks, and its
 * final result, come back to the window thread through Ui. The updater field is non-null while a
 * run is active, so OnFormClosing can ask before closing, and the root and installed fields switch
 * to the new folder only after a successful install.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BraraTix
{
    // Ventana principal: se dibuja sola (sin imagenes), botones Btn y una seccion de progreso.
    public class MainForm : Form
    {
        /// <summary>
        /// Back is also the text colour of the gold primary button in DrawBtn, which keeps that
        /// label readable.
        /// </summary>
        static readonly Color Back = Color.FromArgb(18, 20, 28);
        static readonly Color Gold = Color.FromArgb(232, 178, 64);
        static readonly Color TextColor = Color.FromArgb(225, 225, 232);
        static readonly Color Dim = Color.FromArgb(150, 152, 165);
        static readonly Color ErrorColor = Color.FromArgb(240, 90, 80);

        /// <summary>
        /// List order is both the hit-test order in At, where the first visible match wins, and the
        /// paint order in OnPaint, where later buttons are drawn on top.
        /// </summary>
        readonly List<Btn> buttons = new List<Btn>();
        /// <summary>
        /// These three are kept as fields so ShowState, StartRun and RunDone can change their text,
        /// visibility and enabled state.
        /// </summary>
        readonly Btn mainBtn, repairBtn, folderBtn;
        readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// The fonts are created once and reused on every paint rather than per OnPaint call.
        /// </summary>
        readonly Font titleFont = new Font("Segoe UI", 30f, FontStyle.Bold);
        readonly Font textFont = new Font("Segoe UI", 10f);
        readonly Font btnFont = new Font("Segoe UI", 10f, FontStyle.Bold);
        readonly Font mainFont = new Font("Segoe UI", 16f, FontStyle.Bold);

        /// <summary>
        /// Install folder: the folder of the running exe until an install moves it.
        /// </summary>
        string root = Path.GetDirectoryName(Application.ExecutablePath);
        /// <summary>
        /// Decides whether the main button plays or installs, whether repair and folder are shown,
        /// and whether DiskLine may warn about low space.
        /// </summary>
        bool installed;
        /// <summary>
        /// It is set in StartRun and cleared in RunDone, both on the window thread; OnPaint and
        /// OnFormClosing read it to tell whether a run is active.
        /// </summary>
        Updater updater;       // la actualizacion en curso, o null
        /// <summary>
        /// OnPaint draws status above the bar, in ErrorColor when statusError is set.
        /// </summary>
        string status = string.Empty;
        bool statusError;
        /// <summary>
        /// The bar width is 700 * min(1, done / total) pixels, so done 30 of total 120 fills 175
        /// px; a total of 0 draws no fill.
        /// </summary>
        long progDone, progTotal;
        /// <summary>
        /// These are the three grey lines under the bar; any empty one is skipped when painting.
        /// </summary>
        string clientLine = string.Empty, diskLine = string.Empty, etaLine = string.Empty;
        /// <summary>
        /// It stays 0 until the background manifest fetch finishes, and while it is 0 the low-space
        /// warning cannot appear because free space is never below 0.
        /// </summary>
        long clientSize;       // tamano total del cliente (antes de instalar)
        /// <summary>
        /// DateTime.MinValue means the current run has not reported any download progress yet.
        /// </summary>
        DateTime dlStart;      // comienzo de la descarga, para la velocidad media
        /// <summary>
        /// hot is the button under the mouse, and pressed is the button where a left press began,
        /// so a click needs both the press and the release on it.
        /// </summary>
        Btn hot, pressed;

        public MainForm()
        {
            Text = "BraraTix Launcher";
            ClientSize = new Size(760, 460);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Back;
            DoubleBuffered = true;

            // The main button gets no text here; ShowState fills it in according to installed.
            mainBtn = Add(new Btn { Bounds = new Rectangle(530, 382, 200, 56), Kind = BtnKind.Main, Primary = true, Click = MainClick });
            repairBtn = Add(new Btn { Bounds = new Rectangle(30, 398, 130, 30), Kind = BtnKind.Small, Text = Lang.T("repair"), Click = RepairClick });
            // The delegate reads root when it is clicked, not when it is created, so after an
            // install it opens the new folder.
            folderBtn = Add(new Btn { Bounds = new Rectangle(170, 398, 150, 30), Kind = BtnKind.Small, Text = Lang.T("openfolder"), Click = delegate { Open(root); } });
            Add(new Btn { Bounds = new Rectangle(560, 80, 170, 36), Kind = BtnKind.Account, Text = Lang.T("createacc"), Tip = Lang.T("tipweb"), Click = delegate { Open(Links.Register); } });
            // Social buttons sit 44 px apart: index 3 starts at x = 562 + 132 = 694 and ends at
            // 730, leaving the same 30 px right margin as the other controls.
            AddSocial(0, "IG", "Instagram", Links.Instagram);
            AddSocial(1, "FB", "Facebook", Links.Facebook);
            AddSocial(2, "YT", "YouTube", Links.YouTube);
            AddSocial(3, "DC", "Discord", Links.Discord);

            // root starts as the launcher's own folder, so a launcher running from an install
            // folder counts as installed.
            installed = Updater.GetGameExe(root) != null || File.Exists(Path.Combine(root, Updater.GameFileName));
            ShowState();
        }

        Btn Add(Btn b)
        {
            buttons.Add(b);
            return b;
        }

        void AddSocial(int i, string text, string name, string url)
        {
            Add(new Btn { Bounds = new Rectangle(562 + i * 44, 24, 36, 36), Kind = BtnKind.Social, Text = text, Tip = name, Click = delegate { Open(url); } });
        }

        // Estado instalado / no instalado: texto del boton principal y botones visibles
        void ShowState()
        {
            // Before installing, the disk line describes the suggested default folder, because
            // that is where an install would go unless the user picks another.
            mainBtn.Text = Lang.T(installed ? "play" : "install");
            repairBtn.Visible = folderBtn.Visible = installed;
            diskLine = DiskLine(installed ? root : DefaultFolder());
            Invalidate();
        }

        /// <summary>
        /// The startup work runs here and not in the constructor because the window handle must
        /// exist before Ui can call BeginInvoke.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!installed)
            {
                SetStatus(Lang.T("notinstalled"), false);
                // tamano del cliente en segundo plano; sin servidor solo se avisa
                var t = new Thread(delegate()
                {
                    try
                    {
                        // A bare Updater is used only to read the manifest; the total adds the
                        // unpacked Size of each entry, not PackedSize.
                        Manifest m = new Updater().FetchManifest();
                        long total = 0;
                        foreach (var f in m.Files) total += f.Size;
                        Ui(delegate
                        {
                            clientSize = total;
                            // As an example, a manifest with version 7 and 1.5 GB of files gives
                            // the client label, then "7 - " and the Fmt.MB text.
                            clientLine = Lang.T("client") + " " + m.Version + " - " + Fmt.MB(total);
                            // ShowState rebuilds diskLine now that clientSize is known, so the
                            // low-space warning can show up.
                            ShowState();
                        });
                    }
                    catch (Exception ex) { Ui(delegate { SetStatus(ex.Message, true); }); }
                });
                // As a background thread it does not keep the process alive once the window
                // closes.
                t.IsBackground = true;
                t.Start();
                return;
            }
            string game = Updater.GetGameExe(root);
            // No update starts while a process with the game exe's name is running; only the
            // status says so.
            if (game != null && Process.GetProcessesByName(Path.GetFileNameWithoutExtension(game)).Length > 0)
                SetStatus(Lang.T("gamerunning"), false);
            else
                StartRun(root, true, false, false);
        }

        // ------------------------------------------------------------ botones

        void MainClick()
        {
            if (installed) Play();
            else Install();
        }

        void Play()
        {
            string exe = Updater.GetGameExe(root);
            // If the game exe cannot be found in root, the status shows a red message instead of
            // starting anything.
            if (exe == null) { SetStatus(Lang.T("gamenotfound"), true); return; }
            var psi = new ProcessStartInfo(exe);
            // The game starts with its own folder as the working directory, not the launcher's.
            psi.WorkingDirectory = Path.GetDirectoryName(exe);
            Process.Start(psi);
        }

        void Install()
        {
            string folder;
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = Lang.T("choosefolder");
                dlg.SelectedPath = DefaultFolder();
                // Cancelling the dialog leaves everything unchanged.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                folder = dlg.SelectedPath;
            }
            // En Archivos de programa Windows bloquea las actualizaciones
            if ((UnderFolder(folder, Environment.SpecialFolder.ProgramFiles) || UnderFolder(folder, Environment.SpecialFolder.ProgramFilesX86))
                && MessageBox.Show(this, Lang.T("progfiles"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                folder = DefaultFolder();
            try
            {
                Directory.CreateDirectory(folder);
                string me = Application.ExecutablePath;
                string target = Path.Combine(folder, Config.LauncherExeName);
                // The copy is skipped when the launcher already runs from the target path (full
                // paths compared case-insensitively), since File.Copy onto the same file throws.
                if (!string.Equals(Path.GetFullPath(target), Path.GetFullPath(me), StringComparison.OrdinalIgnoreCase))
                    File.Copy(me, target, true);
            }
            catch (Exception ex)
            {
                // Any failure to create the folder or copy the launcher stops the install before
                // an Updater is started.
                MessageBox.Show(this, ex.Message, Lang.T("error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // root is not changed yet; RunDone switches it only if the install run succeeds.
            diskLine = DiskLine(folder);
            StartRun(folder, false, false, true);
        }

        void RepairClick()
        {
            // Repair is a deep run over the current root, with self-update on.
            if (MessageBox.Show(this, Lang.T("confirmrepair"), Lang.T("repair"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                StartRun(root, true, true, false);
        }

        // Un enlace o carpeta que no se puede abrir se ignora
        static void Open(string target)
        {
            // Links and folders are opened through the shell association of the string passed in.
            try { Process.Start(target); } catch { }
        }

        // ------------------------------------------------------------ actualizacion

        void StartRun(string folder, bool selfUpdate, bool deep, bool install)
        {
            var u = new Updater { Root = folder, SelfUpdate = selfUpdate, Deep = deep };
            // The callbacks fire on the worker thread, so each one is sent to the window thread
            // through Ui before touching fields.
            u.OnStatus = delegate(string s) { Ui(delegate { SetStatus(s, false); }); };
            u.OnProgress = delegate(long done, long total, bool download) { Ui(delegate { Progress(done, total, download); }); };
            updater = u;
            // Resetting the clock makes this run's ETA count from its own first download progress.
            dlStart = DateTime.MinValue;
            // With both buttons disabled, no second run can start while updater is set.
            mainBtn.Enabled = repairBtn.Enabled = false;
            Invalidate();
            var t = new Thread(delegate()
            {
                // Run blocks this worker thread until it finishes, and its result goes back to the
                // window thread through Ui.
                UpdateResult r = u.Run();
                Ui(delegate { RunDone(folder, install, r); });
            });
            t.IsBackground = true;
            t.Start();
        }

        void RunDone(string folder, bool install, UpdateResult r)
        {
            // updater is cleared first, so a Close below, or by the user from now on, does not ask
            // about a busy update.
            updater = null;
            etaLine = string.Empty;
            mainBtn.Enabled = repairBtn.Enabled = true;
            // el exe nuevo ya esta en marcha; el mutex de Program le pasa el turno
            if (r.RestartForSelfUpdate) { Close(); return; }
            if (!r.Ok)
            {
                SetStatus(r.Message, true);
                // A failed install also shows a message box, and root and installed stay as they
                // were.
                if (install) MessageBox.Show(this, r.Message, Lang.T("error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // After a run, the client line shows only the manifest version, without the size.
            clientLine = Lang.T("client") + " " + r.ManifestVersion;
            SetStatus(r.Message, false);
            if (install)
            {
                // Shortcuts are written for the new folder before root switches to it, and only
                // after a successful install.
                WriteShortcuts(folder);
                root = folder;
                installed = true;
            }
            ShowState();
            if (install)
                MessageBox.Show(this, Lang.T(IsWine() ? "installdonewine" : "installdone"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Accesos directos .url (no necesitan COM): el launcher copiado y el juego
        void WriteShortcuts(string folder)
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            Directory.CreateDirectory(desktop);
            // The launcher shortcut always points at the copy in the install folder; the game
            // shortcut is written only if GetGameExe finds the game there.
            WriteShortcut(Path.Combine(desktop, "BraraTix Launcher.url"), Path.Combine(folder, Config.LauncherExeName));
            string game = Updater.GetGameExe(folder);
            if (game != null) WriteShortcut(Path.Combine(desktop, "BraraTix - Jugar.url"), game);
        }

        static void WriteShortcut(string file, string exe)
        {
            var sb = new StringBuilder();
            sb.Append("[InternetShortcut]\r\n");
            sb.Append("URL=").Append(new Uri(exe).AbsoluteUri).Append("\r\n");
            sb.Append("WorkingDirectory=").Append(Path.GetDirectoryName(exe)).Append("\r\n");
            // IconFile with IconIndex 0 shows the first icon embedded in the exe.
            sb.Append("IconFile=").Append(exe).Append("\r\n");
            sb.Append("IconIndex=0\r\n");
            File.WriteAllText(file, sb.ToString());
        }

        /// <summary>
        /// Wine is detected by the presence of the HKLM\Software\Wine key; any registry error
        /// counts as not Wine.
        /// </summary>
        static bool IsWine()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Wine"))
                    return k != null;
            }
            catch { return false; }
        }

        void Progress(long done, long total, bool download)
        {
            progDone = done;
            progTotal = total;
            // The ETA is shown only during the download phase; every other progress report clears
            // it.
            etaLine = string.Empty;
            if (download)
            {
                // The first download report starts the clock, so secs is 0 then and the ETA
                // appears from the next report on.
                if (dlStart == DateTime.MinValue) dlStart = DateTime.UtcNow;
                double secs = (DateTime.UtcNow - dlStart).TotalSeconds;
                // tiempo restante segun la velocidad media desde que empezo la bajada
                if (secs > 0 && done > 0)
                {
                    // The estimate uses the average speed since the download began: 20 MB done in
                    // 10 s is 2 MB/s, so 100 MB total leaves 40 s and shows lessmin, while 200 MB
                    // total leaves 90 s and shows ceil(1.5) = 2 min.
                    double left = (total - done) / (done / secs);
                    etaLine = left < 60 ? Lang.T("lessmin") : string.Format(Lang.T("eta"), Math.Ceiling(left / 60) + " min");
                }
            }
            Invalidate();
        }

        void SetStatus(string s, bool error)
        {
            status = s;
            statusError = error;
            Invalidate();
        }

        // Pasa una accion al hilo de la ventana; si ya se cerro, se descarta
        void Ui(MethodInvoker a)
        {
            // BeginInvoke queues the action without waiting, so the worker thread goes on; if the
            // handle is gone and the call throws, the action is dropped.
            try { if (!IsDisposed) BeginInvoke(a); } catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            Updater u = updater;
            if (u != null)
            {
                // The prompt appears only while a run is active; No keeps the window open.
                if (MessageBox.Show(this, Lang.T("closebusy"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                {
                    e.Cancel = true;
                    return;
                }
                // Yes sets the Updater's Cancel flag and closes without waiting for the worker,
                // which is a background thread.
                u.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        // ------------------------------------------------------------ disco

        // Carpeta recomendada: BraraTix en la raiz de la unidad del sistema (C:\BraraTix)
        static string DefaultFolder()
        {
            string sys = Environment.SystemDirectory;
            // For example, a system directory of C:\Windows\system32 gives root C:\ and so
            // C:\BraraTix; if it is empty, the drive of the temp folder is used.
            return Path.Combine(Path.GetPathRoot(sys.Length > 0 ? sys : Path.GetTempPath()), "BraraTix");
        }

        static bool UnderFolder(string folder, Environment.SpecialFolder special)
        {
            string p = Environment.GetFolderPath(special);
            // A special folder that does not exist on this system returns an empty path, which
            // counts as not under it.
            if (p.Length == 0) return false;
            // A separator is added to both sides so the folder itself counts as inside, while a
            // sibling such as C:\Program Files Extra does not match C:\Program Files.
            string full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(p.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        string DiskLine(string folder)
        {
            try
            {
                // For example, D:\Games\BraraTix gives drive D:\.
                string drive = Path.GetPathRoot(Path.GetFullPath(folder));
                long free = new DriveInfo(drive).AvailableFreeSpace;
                string s = string.Format(Lang.T("diskfree"), drive, Fmt.MB(free));
                // The warning appears only before installing, and only once clientSize is known
                // and larger than the free space.
                if (!installed && free < clientSize) s += " " + string.Format(Lang.T("disklow"), Fmt.MB(clientSize));
                return s;
            }
            catch { return string.Empty; }
        }

        // ------------------------------------------------------------ raton

        Btn At(Point p)
        {
            // Hidden buttons are never hit, but disabled ones are, so their tooltips still show on
            // hover.
            foreach (Btn b in buttons)
                if (b.Visible && b.Bounds.Contains(p)) return b;
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Btn b = At(e.Location);
            // Nothing changes until the mouse moves onto a different button, so the tooltip is not
            // shown again on every pixel of movement.
            if (b == hot) return;
            if (hot != null) hot.Hover = false;
            hot = b;
            if (b != null) b.Hover = true;
            if (b != null && b.Tip != null) tip.Show(b.Tip, this, e.X + 12, e.Y + 20);
            else tip.Hide(this);
            // The hand cursor appears only over an enabled button.
            Cursor = b != null && b.Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hot != null) { hot.Hover = false; hot = null; tip.Hide(this); Invalidate(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Btn b = At(e.Location);
            // Only a left press on an enabled button starts a click.
            if (e.Button != MouseButtons.Left || b == null || !b.Enabled) return;
            pressed = b;
            b.Down = true;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Btn b = pressed;
            if (b == null) return;
            pressed = null;
            b.Down = false;
            Invalidate();
            // The click fires only if the release lands inside the pressed button and it is still
            // visible and enabled; the state is reset first because Click may open modal dialogs.
            if (b.Visible && b.Enabled && b.Bounds.Contains(e.Location) && b.Click != null) b.Click();
        }

        // ------------------------------------------------------------ dibujo

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Back);
            // The 140 px band sits behind the title, the account button and the social buttons.
            using (var band = new SolidBrush(Color.FromArgb(28, 32, 46)))
                g.FillRectangle(band, 0, 0, ClientSize.Width, 140);
            TextRenderer.DrawText(g, "BraraTix", titleFont, new Point(26, 30), Gold);

            // The text is bottom-aligned in a 48 px box, so wrapped status text grows upward away
            // from the bar at y 305.
            TextRenderer.DrawText(g, status, textFont, new Rectangle(30, 250, 700, 48), statusError ? ErrorColor : TextColor,
                TextFormatFlags.WordBreak | TextFormatFlags.Bottom);
            using (var track = new SolidBrush(Color.FromArgb(45, 48, 62)))
                g.FillRectangle(track, 30, 305, 700, 12);
            if (progTotal > 0)
                using (var fill = new SolidBrush(Gold))
                    g.FillRectangle(fill, 30, 305, (int)(700 * Math.Min(1.0, (double)progDone / progTotal)), 12);
            int y = 326;
            // The third line shows etaLine once installed or while a run is active, and otherwise
            // the folderlater hint; each empty line is skipped, so the following lines move up by
            // 18 px.
            foreach (string line in new[] { clientLine, diskLine, installed || updater != null ? etaLine : Lang.T("folderlater") })
            {
                if (line.Length == 0) continue;
                TextRenderer.DrawText(g, line, textFont, new Point(30, y), Dim);
                y += 18;
            }

            // Buttons are painted last, over the text and the bar.
            foreach (Btn b in buttons)
                if (b.Visible) DrawBtn(g, b);
        }

        void DrawBtn(Graphics g, Btn b)
        {
            Color fill, fore = TextColor, border = Color.Empty;
            Font font = btnFont;
            switch (b.Kind)
            {
                case BtnKind.Main: fill = b.Primary ? Gold : Color.FromArgb(70, 74, 92); fore = b.Primary ? Back : TextColor; font = mainFont; break;
                case BtnKind.Account: fill = Back; border = Gold; fore = Gold; break;
                case BtnKind.Small: fill = Color.FromArgb(40, 44, 58); break;
                case BtnKind.Social: fill = Color.FromArgb(52, 56, 74); break;
                default: fill = Color.FromArgb(60, 64, 80); break;
            }
            // A disabled button ignores Down and Hover and loses its border; otherwise pressing
            // darkens the fill and hovering lightens it.
            if (!b.Enabled) { fill = Color.FromArgb(60, 62, 70); fore = Dim; border = Color.Empty; }
            else if (b.Down) fill = ControlPaint.Dark(fill, 0.1f);
            else if (b.Hover) fill = ControlPaint.Light(fill, 0.4f);
            using (var br = new SolidBrush(fill))
            {
                // Social buttons are drawn as circles inside their bounds; all other kinds are
                // rectangles.
                if (b.Kind == BtnKind.Social) g.FillEllipse(br, b.Bounds);
                else g.FillRectangle(br, b.Bounds);
            }
            if (border != Color.Empty)
                using (var pen = new Pen(border, 2f))
                    g.DrawRectangle(pen, b.Bounds);
            TextRenderer.DrawText(g, b.Text, font, b.Bounds, fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }
}
