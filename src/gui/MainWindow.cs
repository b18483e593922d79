/*
 * Builds and drives a fixed-size VPN window with two modes: activation, where a code is entered,
 * and logged-in, where a location is chosen and a tunnel is started or stopped. Handlers that call
 * Access or Tunnel go through Run, which allows one operation at a time through the busy flag,
 * turns exceptions into text in the detail label and re-renders afterwards. Render recomputes all
 * visible text, colours, layout and enabled states from the shared fields and from the Access and
 * Tunnel state, so handlers only change fields and let it redraw. A two-second timer re-renders,
 * refreshes the catalog each minute and probes the tunnel's exit address every 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Almerio
{
    internal sealed class MainWindow : Form
    {
        static readonly Color Ink = Color.FromArgb(24, 51, 44);
        static readonly Color Green = Color.FromArgb(36, 99, 69);
        static readonly Color Mint = Color.FromArgb(217, 238, 207);
        static readonly Color Border = Color.FromArgb(210, 221, 213);
        readonly Access access;
        readonly Tunnel tunnel = new Tunnel();
        /// <summary>
        /// Ticks every 2000 ms on the UI thread; the handler re-renders, which keeps the
        /// elapsed-time display current, and starts the periodic sync and probe.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 2000 };
        readonly Label status = new Label();
        readonly Label detail = new Label();
        readonly Label fieldLabel = new Label();
        readonly Button country = new Button();
        Location[] locations = new Location[0];
        Location selectedLocation;
        readonly Button action = new Button();
        readonly Label activationHint = new Label();
        readonly PowerButton power = new PowerButton();
        readonly ToolStripMenuItem update = new ToolStripMenuItem("Обновить список стран");
        readonly ToolStripMenuItem logout = new ToolStripMenuItem("Выйти из аккаунта");
        readonly Stopwatch connectionTime = new Stopwatch();
        readonly TextBox code = new TextBox();
        /// <summary>
        /// busy is true while Run executes an operation and blocks any second one; showBusy records
        /// whether that operation is a foreground one, which decides whether status shows the
        /// waiting text and whether errors reach the detail label.
        /// </summary>
        bool busy, showBusy;
        /// <summary>
        /// UTC times of the last catalog load and the last exit-address probe, compared in the
        /// timer handler against one minute and 30 seconds.
        /// </summary>
        DateTime lastSync, lastProbe;
        /// <summary>
        /// exitIp is the address confirmed when the tunnel started and is non-null only while a
        /// connection counts as up; Render treats a non-null value with a stopped tunnel as a
        /// tunnel that ended by itself.
        /// </summary>
        string exitIp, currentLocation;
        /// <summary>
        /// Result of the latest probe: true when a fresh exit-address lookup still equals exitIp.
        /// </summary>
        bool reachable;
        /// <summary>
        /// Ratio of the screen's horizontal DPI to 96, for example 1.5 at 144 DPI, used by Pixels
        /// to scale every logical coordinate.
        /// </summary>
        readonly float dpiScale;
        readonly Dictionary<string, Bitmap> flags = new Dictionary<string, Bitmap>();

        internal MainWindow(Access access)
        {
            this.access = access;
            SuspendLayout();
            Text = "AlmeRio VPN";
            Font = new Font("Segoe UI", 10F);
            // Automatic scaling is off because every size goes through Pixels instead.
            AutoScaleMode = AutoScaleMode.None;
            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                dpiScale = graphics.DpiX / 96F;
            BackColor = Color.FromArgb(247, 249, 246);
            ForeColor = Ink;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Size content = new Size(Pixels(400), Pixels(482));
            Rectangle visible = Screen.PrimaryScreen.WorkingArea;
            AutoScroll = true;
            AutoScrollMinSize = content;
            // The logical 400x482 content is clamped to the working area minus a margin, and
            // AutoScroll covers the rest; at scale 1.5 the content is 600x723, so on a
            // 700-pixel-high working area the client height becomes min(723, 700 - 84) = 616.
            ClientSize = new Size(Math.Min(content.Width, visible.Width - Pixels(32)),
                                  Math.Min(content.Height, visible.Height - Pixels(56)));
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            var logo = new Label
            {
                Text = "AlmeRio",
                Font = new Font(Font.FontFamily, 21F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Place(logo, 76, 12, 232, 48);
            var mark = new Label
            {
                Text = "FF", BackColor = Mint, ForeColor = Green,
                Font = new Font(Font.FontFamily, 13F, FontStyle.Bold | FontStyle.Italic),
                TextAlign = ContentAlignment.MiddleCenter
            };
            Place(mark, 24, 15, 42, 42);
            var settings = new Button { Text = "⚙", AccessibleName = "Настройки", TabIndex = 3 }; Style(settings);
            settings.Font = new Font(Font.FontFamily, 15F, FontStyle.Bold);
            Place(settings, 334, 15, 42, 42);
            var menu = new ContextMenuStrip();
            var connection = new ToolStripMenuItem("Сведения о соединении");
            connection.Click += (s, e) => MessageBox.Show(this, exitIp == null ? "VPN отключён." : currentLocation + Environment.NewLine + "IP: " + exitIp, "Соединение");
            menu.Items.AddRange(new ToolStripItem[] { update, connection, logout });
            settings.ContextMenuStrip = menu;
            // A left click opens the same menu a right click would, anchored below the button.
            settings.Click += (s, e) => menu.Show(settings, new Point(0, settings.Height));
            status.Font = new Font(Font.FontFamily, 15F);
            status.TextAlign = detail.TextAlign = ContentAlignment.MiddleCenter;
            Place(status, 82, 82, 236, 38);
            power.BackColor = BackColor;
            power.TabIndex = 1;
            Place(power, 116, 133, 168, 168);
            power.Click += async (s, e) => await Run(ActionClick);
            Style(action, true);
            action.TabIndex = 2;
            Place(action, 100, 302, 200, 40);
            detail.ForeColor = Color.FromArgb(83, 101, 93);
            Place(detail, 24, 344, 352, 49);
            fieldLabel.TextAlign = ContentAlignment.MiddleLeft;
            fieldLabel.ForeColor = detail.ForeColor;
            Place(fieldLabel, 24, 398, 352, 26);
            Style(country); country.TextAlign = ContentAlignment.MiddleLeft;
            country.Padding = new Padding(Pixels(12), 0, Pixels(12), 0);
            country.AutoEllipsis = true; country.AccessibleName = "Страна подключения";
            country.TabIndex = 0; country.ImageAlign = ContentAlignment.MiddleLeft;
            country.TextImageRelation = TextImageRelation.ImageBeforeText;
            Place(country, 24, 429, 352, 42);
            var countryMenu = new ContextMenuStrip();
            country.ContextMenuStrip = countryMenu;
            // The menu is rebuilt on every click from the current locations, so it reflects the
            // latest catalog and checks the selected entry; choosing an entry only changes
            // selectedLocation and re-renders.
            country.Click += (s, e) =>
            {
                // Items are copied to an array before disposal so the loop does not enumerate the
                // live Items collection.
                foreach (var item in countryMenu.Items.Cast<ToolStripItem>().ToArray()) item.Dispose();
                foreach (var option in locations)
                {
                    var item = new ToolStripMenuItem(option.ToString()) { Checked = option == selectedLocation };
                    item.Click += (sender, args) => { selectedLocation = option; Render(); };
                    countryMenu.Items.Add(item);
                }
                countryMenu.Show(country, new Point(0, country.Height));
            };
            code.UseSystemPasswordChar = true;
            code.MaxLength = 80;
            code.BackColor = country.BackColor;
            code.ForeColor = ForeColor;
            code.AccessibleName = "Код активации";
            code.TabIndex = 0;
            // The code box sits in the area the power button uses; Render shows only one of them,
            // depending on whether access is active.
            Place(code, 36, 230, 328, 32);
            activationHint.Text = "Введите код доступа";
            activationHint.TextAlign = ContentAlignment.MiddleCenter;
            activationHint.ForeColor = detail.ForeColor;
            Place(activationHint, 36, 144, 328, 40);
            AcceptButton = action;
            action.Click += async (s, e) => await Run(ActionClick);
            update.Click += async (s, e) => await Run(LoadCatalog);
            logout.Click += async (s, e) =>
            {
                if (MessageBox.Show(this, "Для повторного входа потребуется новый код активации.", "Выйти из AlmeRio VPN?", MessageBoxButtons.OKCancel) == DialogResult.OK)
                    await Run(async () => { await Task.Run(access.Logout); ClearLocations(); });
            };
            Shown += async (s, e) =>
            {
                // With active access the catalog loads at once; otherwise the code box gets focus
                // for activation.
                if (access.Active) await Run(LoadCatalog);
                else { code.Focus(); }
            };
            timer.Tick += async (s, e) =>
            {
                // Skips the whole tick, rendering included, while any operation runs.
                if (busy) return;
                Render();
                bool syncDue = access.Active && DateTime.UtcNow - lastSync > TimeSpan.FromMinutes(1);
                bool probeDue = tunnel.Running && DateTime.UtcNow - lastProbe > TimeSpan.FromSeconds(30);
                if (syncDue || probeDue)
                    await Run(async () => {
                        // lastProbe is stamped before the lookup, so a failed probe also waits 30
                        // seconds; an address different from the one confirmed at connect makes
                        // Render show the no-connection state.
                        if (probeDue) { lastProbe = DateTime.UtcNow; reachable = await Task.Run(Tunnel.ExitIp) == exitIp; }
                        if (syncDue) await LoadCatalog();
                    }, false);
            };
            FormClosing += (s, e) =>
            {
                // A user close during an operation is refused; other close reasons proceed, and
                // the tunnel is disposed only when no operation is running.
                if (busy && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
                timer.Stop();
                if (!busy) tunnel.Dispose();
            };
            Render();
            ResumeLayout(true);
            timer.Start();
        }

        /// <summary>
        /// Adds the control to the form and sets its bounds from logical 96-DPI units.
        /// </summary>
        void Place(Control control, int left, int top, int width, int height)
        {
            Controls.Add(control);
            control.SetBounds(Pixels(left), Pixels(top), Pixels(width), Pixels(height));
        }

        int Pixels(int size)
        {
            // Rounds to the nearest pixel; for example 42 at scale 1.25 gives 52.5, which
            // Math.Round's default to-even rounding makes 52.
            return (int)Math.Round(size * dpiScale);
        }

        /// <summary>
        /// Returns a drawn bitmap only for "PL" and "GB" and null for anything else, including
        /// null, which clears the country button's image. Each bitmap is drawn once per code and
        /// then reused from the cache.
        /// </summary>
        Bitmap Flag(string nation)
        {
            if (nation != "PL" && nation != "GB") return null;
            Bitmap flag;
            if (flags.TryGetValue(nation, out flag)) return flag;
            flag = new Bitmap(Pixels(30), Pixels(20));
            using (var g = Graphics.FromImage(flag))
            {
                // Drawing uses a fixed 30x20 coordinate space that this transform stretches to the
                // DPI-scaled bitmap size.
                g.ScaleTransform(flag.Width / 30F, flag.Height / 20F);
                if (nation == "PL")
                {
                    g.Clear(Color.White);
                    using (var red = new SolidBrush(Color.FromArgb(220, 20, 60)))
                        g.FillRectangle(red, 0, 10, 30, 10);
                    using (var edge = new Pen(Border))
                        g.DrawRectangle(edge, 0, 0, 29, 19);
                }
                else
                {
                    g.Clear(Color.FromArgb(1, 33, 105));
                    using (var white = new Pen(Color.White, 5F))
                    using (var red = new Pen(Color.FromArgb(200, 16, 46), 2F))
                    {
                        g.DrawLine(white, 0, 0, 30, 20);
                        g.DrawLine(white, 0, 20, 30, 0);
                        g.DrawLine(red, 0, 0, 30, 20);
                        g.DrawLine(red, 0, 20, 30, 0);
                        // The upright cross is drawn after the diagonals with wider pens, so it
                        // covers them where they cross.
                        white.Width = 7F;
                        red.Width = 4F;
                        g.DrawLine(white, 15, 0, 15, 20);
                        g.DrawLine(white, 0, 10, 30, 10);
                        g.DrawLine(red, 15, 0, 15, 20);
                        g.DrawLine(red, 0, 10, 30, 10);
                    }
                }
            }
            flags.Add(nation, flag);
            return flag;
        }

        /// <summary>
        /// Releases the timer and the cached flag bitmaps; the tunnel is disposed in the
        /// FormClosing handler instead.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Dispose();
                foreach (var flag in flags.Values) flag.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Primary buttons are borderless on the form background with a larger bold font; others
        /// are white with a one-pixel border. Render later overrides the action button's colours
        /// for each mode.
        /// </summary>
        void Style(Button button, bool primary = false)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = primary ? 0 : 1;
            button.FlatAppearance.BorderColor = Border;
            button.FlatAppearance.MouseOverBackColor = Mint;
            button.BackColor = primary ? BackColor : Color.White;
            button.ForeColor = ForeColor;
            button.Cursor = Cursors.Hand;
            if (primary) button.Font = new Font(Font.FontFamily, 13F, FontStyle.Bold);
        }

        /// <summary>
        /// A call while busy returns at once without running the operation. Foreground calls clear
        /// the detail text first, so older messages disappear before new work starts.
        /// </summary>
        async Task Run(Func<Task> operation, bool showError = true)
        {
            if (busy) return;
            busy = true; showBusy = showError; if (showError) detail.Text = ""; Render();
            // AccessDenied stops the tunnel, clears the locations and shows its message even for
            // background calls; IOException carries a message meant for the user; any other
            // exception becomes a generic text. The finally clears busy and re-renders in every
            // case.
            try { await operation(); }
            catch (AccessDenied error) { tunnel.Stop(); ClearLocations(); detail.Text = error.Message; }
            catch (IOException error) { if (showError) detail.Text = error.Message; }
            catch (Exception) { if (showError) detail.Text = "Не удалось выполнить операцию."; }
            finally { busy = false; Render(); }
        }

        async Task LoadCatalog()
        {
            // Stamped before the request, so a failed sync also waits a full minute before the
            // timer retries.
            lastSync = DateTime.UtcNow;
            var catalog = await Task.Run(() => access.Catalog());
            var previous = selectedLocation;
            // Each entry of the "profiles" list must be a string-keyed dictionary; any other shape
            // throws, and Run reports the failure.
            locations = ((System.Collections.IEnumerable)catalog["profiles"]).Cast<Dictionary<string, object>>().Select(x => new Location(x)).ToArray();
            // Keeps the previous choice when an entry with the same "id" survives the refresh;
            // otherwise it falls back to the first entry, or null for an empty list. For example,
            // a previous id 7 with new ids 3 and 9 selects 3.
            selectedLocation = locations.FirstOrDefault(x => previous != null && Equals(x.Profile["id"], previous.Profile["id"])) ?? locations.FirstOrDefault();
            // Background syncs clear leftover messages once locations exist; foreground calls
            // already cleared detail in Run, and while the tunnel runs detail holds the elapsed
            // time.
            if (locations.Length > 0 && !showBusy && !tunnel.Running) detail.Text = "";
            if (locations.Length == 0 && !tunnel.Running)
                detail.Text = Equals(catalog["pending"], true)
                    ? "Сервер применяет профиль. Обновите список через несколько секунд."
                    : "Для устройства пока нет доступных стран.";
        }

        void ClearLocations()
        {
            locations = new Location[0];
            selectedLocation = null;
        }

        /// <summary>
        /// Does one of three things, depending on state: stops a running tunnel, activates with the
        /// entered code when access is inactive, or otherwise connects to the selected location.
        /// </summary>
        async Task ActionClick()
        {
            if (tunnel.Running)
            {
                await Task.Run(tunnel.Stop);
                // Clearing exitIp here keeps Render from reporting this stop as a tunnel that
                // ended by itself.
                exitIp = null;
                connectionTime.Reset();
                return;
            }
            if (!access.Active)
            {
                string value = code.Text.Trim();
                // Codes shorter than 16 characters after trimming are refused before any call, and
                // Run shows the message.
                if (value.Length < 16) throw new IOException("Введите код активации из админки.");
                await Task.Run(() => access.Activate(value));
                code.Clear();
                await LoadCatalog();
                return;
            }
            // The catalog is reloaded first so the profile is current; the selection is then
            // copied to a local variable because the field can change across the awaits.
            await LoadCatalog();
            var selected = selectedLocation;
            if (selected == null) return;
            currentLocation = selected.ToString();
            // Cleared before starting so no address from an earlier session remains if the start
            // fails.
            exitIp = null;
            exitIp = await Task.Run(() =>
            {
                // The exit address is read before the tunnel starts so Confirm can compare it with
                // the address seen through the tunnel.
                string original = Tunnel.ExitIp();
                tunnel.Start(selected.Profile);
                try
                {
                    // Only the first outbound's "server" value is passed to Confirm.
                    var servers = (Dictionary<string, object>[])Tunnel.Config(selected.Profile)["outbounds"];
                    string server = (string)servers[0]["server"];
                    string address = tunnel.Confirm(original, server);
                    // A null from Confirm counts as failure; the catch stops the tunnel for this
                    // and for any other exception, then rethrows to Run.
                    if (address == null)
                        throw new IOException("VPN-соединение не подтверждено. Проверьте доступность сервера.");
                    return address;
                }
                catch { tunnel.Stop(); throw; }
            });
            reachable = true;
            connectionTime.Restart();
            // Marks a probe as just done, so the first periodic probe comes 30 seconds after
            // connecting.
            lastProbe = DateTime.UtcNow;
        }

        /// <summary>
        /// Called after every state change and on each timer tick; it derives everything from the
        /// current fields and keeps no state of its own beyond the tunnel-ended check at the end.
        /// </summary>
        void Render()
        {
            bool active = tunnel.Running;
            // Precedence: waiting text during foreground operations, then connected or
            // no-connection while the tunnel runs, then not-connected with active access,
            // otherwise the activation title.
            status.Text = busy && showBusy ? "Подождите…" : active ? (reachable ? "Подключено" : "Нет связи") : access.Active ? "Не подключено" : "Активация";
            status.ForeColor = active && reachable ? Green : active ? Color.FromArgb(120, 69, 14) : detail.ForeColor;
            status.BackColor = active && reachable ? Mint : active ? Color.FromArgb(255, 239, 218) : access.Active ? Color.FromArgb(235, 240, 236) : BackColor;
            action.Text = active ? "Отключить" : access.Active ? "Подключить" : "Активировать";
            bool loggedIn = access.Active;
            power.Visible = loggedIn;
            activationHint.Visible = !loggedIn;
            fieldLabel.Visible = !loggedIn;
            fieldLabel.SetBounds(Pixels(36), Pixels(196), Pixels(328), Pixels(26));
            // Two layouts: a compact button under the power button when logged in, and a wider,
            // taller one below the code box during activation.
            action.SetBounds(Pixels(loggedIn ? 100 : 36), Pixels(loggedIn ? 302 : 278), Pixels(loggedIn ? 200 : 328), Pixels(loggedIn ? 40 : 48));
            action.BackColor = loggedIn ? BackColor : Green;
            action.ForeColor = loggedIn ? Ink : Color.White;
            action.FlatAppearance.MouseOverBackColor = loggedIn ? Mint : Color.FromArgb(30, 82, 57);
            action.FlatAppearance.MouseDownBackColor = loggedIn ? Mint : Color.FromArgb(26, 71, 50);
            action.Enabled = !busy;
            power.Enabled = !busy; power.AccessibleName = action.Text;
            power.Online = active && reachable; power.Connecting = busy && showBusy && access.Active; power.Invalidate();
            code.Visible = !access.Active;
            fieldLabel.Text = access.Active ? "Страна подключения" : "Код активации";
            code.Enabled = !busy; country.Visible = access.Active; country.Enabled = !busy && !active && locations.Length > 0;
            // The flag changes only while disconnected, so the connected location keeps its image.
            if (!active) country.Image = Flag(selectedLocation == null ? null : selectedLocation.Country);
            country.Text = active && currentLocation != null ? "  " + currentLocation : selectedLocation == null ? "Нет доступных стран" : "  " + selectedLocation + "   ›";
            update.Visible = logout.Visible = access.Active; update.Enabled = !busy && !active; logout.Enabled = !busy && !active;
            // While connected, detail shows the elapsed time as hh:mm:ss and is refreshed on each
            // timer tick.
            if (active && exitIp != null) detail.Text = connectionTime.Elapsed.ToString(@"hh\:mm\:ss");
            // A non-null exitIp with a stopped tunnel means the tunnel ended outside ActionClick's
            // disconnect branch; the state is reset once and a stopped message is shown.
            if (!active && exitIp != null) { exitIp = null; connectionTime.Reset(); detail.Text = "Туннель остановлен."; }
        }
    }
}
