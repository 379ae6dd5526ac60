/*
 * Builds the pane that lets a user sign in with an access code, browse the current STEP assets of
 * a remote library, preview each asset's cover, import a STEP file into the running SOLIDWORKS
 * session, and upload the active document as a new asset or as a new version of the selected one.
 * Every button action goes through Run, which allows only one action at a time, shares one
 * cancellation source with the Cancel button, and turns failures into status text. A 401 reply
 * forgets the stored credential and empties the library. Cover downloads use a second, separate
 * token, so a new selection can replace a pending download while an action is running. After each
 * change, UpdateState rebuilds visibility, enabled flags and the name field from four things: the
 * credential, context, the running operation and the selection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using SolidWorks.Interop.sldworks;

namespace Telvilin.SolidWorks
{
    public sealed class TelvilinPane : UserControl
    {
        /// <summary>
        /// Wraps one asset dictionary from the API. ToString gives the text used for hover
        /// tooltips. Upload overwrites Value in place, so the list row and the models entry both
        /// see the refreshed data.
        /// </summary>
        private sealed class AssetItem
        {
            public readonly Dictionary<string, object> Value;
            public string Kind { get { return Json.Text(Value, "kind"); } }
            public AssetItem(Dictionary<string, object> value) { Value = value; }
            public override string ToString() { return AssetNames.Display(Value) + " · STEP · v" + Json.Text(Value, "revision"); }
        }

        private sealed class CoverBox : PictureBox
        {
            /// <summary>
            /// Paints the image "cover"-style: it scales until the box is filled, then crops the
            /// overflow evenly on both sides instead of letterboxing.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                if (Image == null || ClientSize.Width == 0 || ClientSize.Height == 0) { base.OnPaint(e); return; }
                // Takes the larger of the two ratios so both dimensions are filled. For example, a
                // 300×168 box with a 1000×1000 image gives max(0.3, 0.168) = 0.3. The source
                // rectangle is then 1000×560 at y offset (1000−560)/2 = 220.
                float scale = Math.Max(ClientSize.Width / (float)Image.Width, ClientSize.Height / (float)Image.Height);
                float sourceWidth = ClientSize.Width / scale, sourceHeight = ClientSize.Height / scale;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // TileFlipXY mirrors the edge pixels, so bicubic sampling at the crop border does
                // not blend in transparent pixels from outside the source rectangle.
                using (var attributes = new ImageAttributes()) { attributes.SetWrapMode(WrapMode.TileFlipXY); e.Graphics.DrawImage(Image, ClientRectangle, (Image.Width - sourceWidth) / 2, (Image.Height - sourceHeight) / 2, sourceWidth, sourceHeight, GraphicsUnit.Pixel, attributes); }
                // Subtracts one from width and height so the right and bottom border lines fall
                // inside the client area.
                using (var border = new Pen(Color.FromArgb(36, 124, 157))) e.Graphics.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            }
        }

        public readonly UiText Texts;
        private readonly ISldWorks application;
        private readonly Config config;
        private readonly Vault vault;
        private readonly Api api;
        private readonly Font boldFont, baseFont, titleFont;
        private readonly ToolTip hints = new ToolTip();
        private readonly TextBox code = new TextBox { Name = "code", UseSystemPasswordChar = true }, name = new TextBox { Name = "exportName" }, search = new TextBox { Name = "search" };
        private readonly Label state = new Label { Name = "status", AutoSize = true }, badge = new Label { Name = "connectionStatus", AutoSize = true }, coverState = new Label { Name = "coverStatus", AutoSize = true }, assetState = new Label { AutoSize = true };
        private readonly ListBox assets = new ListBox { Name = "assets", Height = 88, IntegralHeight = false, DrawMode = DrawMode.OwnerDrawFixed, BorderStyle = BorderStyle.FixedSingle };
        private readonly ComboBox mode = new ComboBox { Name = "exportMode", DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TableLayoutPanel layout = Panel(), login = Panel(), library = Panel(), exportPanel = Panel();
        private readonly FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top };
        /// <summary>
        /// Only cancel is created inline. The other buttons are assigned in the constructor because
        /// the Button helper reads Texts, and a field initializer cannot call an instance method.
        /// </summary>
        private readonly Button cancel = new Button { Name = "cancel", AutoSize = true, Visible = false }, connect, refresh, disconnect, import, upload;
        private readonly PictureBox cover = new CoverBox { Name = "cover", Height = 168, BackColor = Color.FromArgb(246, 249, 251) }, brand;
        private readonly List<AssetItem> models = new List<AssetItem>();
        /// <summary>
        /// operation is non-null while a user action runs, and UpdateState treats that as busy.
        /// thumbnail is the cover download in flight, and it is tracked separately so it never
        /// blocks actions.
        /// </summary>
        private CancellationTokenSource operation, thumbnail;
        /// <summary>
        /// Set from api.Context. It is null when not connected, and it supplies the tenant name,
        /// the role and effectivePlan.
        /// </summary>
        private Dictionary<string, object> context;
        /// <summary>
        /// loaded makes the automatic refresh happen on the first Load only. closing is set in
        /// Dispose and stops UpdateState, Run and LoadCover. syncingName marks the moments when
        /// SyncName itself is writing the name box.
        /// </summary>
        private bool loaded, closing, syncingName;
        /// <summary>
        /// Holds the name typed in new-asset mode, so switching to update mode and back restores
        /// it.
        /// </summary>
        private string newAssetName;

        public TelvilinPane(ISldWorks sw, Config configuration = null, Vault credentialVault = null, string dataDirectory = null, HttpMessageHandler handler = null)
        {
            // Order matters here: Texts needs config, and Api is built with the credential that
            // vault.Load returns.
            application = sw; config = configuration ?? Config.Load(); Texts = UiText.ForApplication(sw, config.Language); vault = credentialVault ?? new Vault(config.ServiceUrl, dataDirectory); api = new Api(config, vault.Load(), handler);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Dock = DockStyle.Fill; AutoScroll = true;
            BackColor = Color.White;
            ForeColor = Color.FromArgb(40, 55, 70);
            baseFont = UiFonts.ForApplication(sw); this.Font = baseFont;
            // Both fonts are derived from baseFont and are disposed in Dispose after the child
            // controls.
            boldFont = new Font(this.Font, FontStyle.Bold); titleFont = new Font(this.Font.FontFamily, this.Font.SizeInPoints + 1f, FontStyle.Bold);
            Padding = new Padding(10);
            Controls.Add(layout);
            var header = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Dock = DockStyle.Top };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 32));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            brand = new PictureBox { Size = new Size(26, 26), SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 0, 6, 0) };
            string iconPath = Path.Combine(Path.GetDirectoryName(typeof(TelvilinPane).Assembly.Location), "icons", "telvilin-brand.png");
            // Copies the image into a new Bitmap inside the using block, so the icon file is not
            // kept open for the pane's lifetime.
            if (File.Exists(iconPath)) using (var image = Image.FromFile(iconPath)) brand.Image = new Bitmap(image);
            header.Controls.Add(brand, 0, 0);
            header.Controls.Add(new Label { Text = "TELVILIN for SOLIDWORKS", UseCompatibleTextRendering = false, Font = titleFont, ForeColor = Color.FromArgb(36, 124, 157), AutoSize = true, Anchor = AnchorStyles.Left, Margin = Padding.Empty }, 1, 0);
            header.Controls.Add(new Label { Text = "v" + typeof(SwAddin).Assembly.GetName().Version.ToString(3), UseCompatibleTextRendering = false, AutoSize = true, Anchor = AnchorStyles.Right, ForeColor = SystemColors.GrayText, Margin = Padding.Empty }, 2, 0);
            Add(layout, header);
            Add(layout, badge); Add(layout, state);
            // UseShellExecute hands the portal URL to the system's default handler. Any failure
            // only changes the status line.
            var portal = Button("open_portal"); portal.Click += delegate {
                try { Process.Start(new ProcessStartInfo(config.PortalUrl) { UseShellExecute = true }); }
                catch { state.Text = Texts.Get("portal_failed"); }
            }; Add(layout, portal);
            Caption(login, "code"); Add(login, code); connect = Button("connect"); connect.Click += async delegate { await Run(Connect); }; Add(login, connect); Add(layout, login);
            refresh = Button("refresh"); refresh.Click += async delegate { await Run(Refresh); }; actions.Controls.Add(refresh);
            disconnect = Button("disconnect"); disconnect.Click += async delegate { await Run(Disconnect); }; actions.Controls.Add(disconnect); Add(layout, actions);
            Section(library, "library"); Add(library, Field("search", search)); search.TextChanged += delegate { Filter(); }; Add(library, assets);
            // A selection change re-checks which buttons are enabled and starts a new cover
            // download.
            assets.SelectedIndexChanged += async delegate { UpdateState(); await LoadCover(); };
            // Row height is at least 24 px, or 1.7 times the font height rounded up. For example,
            // a 16 px font gives ceil(27.2) = 28.
            assets.ItemHeight = Math.Max(24, (int)Math.Ceiling(this.Font.Height * 1.7));
            assets.DrawItem += DrawAsset;
            assets.MouseMove += delegate(object sender, MouseEventArgs args) {
                int item = assets.IndexFromPoint(args.Location);
                // The tooltip shows the full ToString text, because DrawAsset may shorten the name
                // with an ellipsis.
                hints.SetToolTip(assets, item >= 0 && item < assets.Items.Count ? assets.Items[item].ToString() : "");
            };
            Add(library, cover);
            Add(library, coverState);
            coverState.Visible = false;
            // Hides the cover status label whenever it is empty, so it takes no space in the
            // layout.
            coverState.TextChanged += delegate { coverState.Visible = coverState.Text.Length > 0; };
            import = Button("import"); import.Click += async delegate { await Run(Import); }; Add(library, import);
            import.Margin = new Padding(0, 7, 0, 3);
            Add(library, assetState); Add(layout, library);
            Section(exportPanel, "export"); Add(exportPanel, Field("name", name));
            // Index 0 means a new asset and index 1 means updating the selected asset. The rest of
            // the class compares SelectedIndex against these two numbers.
            mode.Items.AddRange(new object[] { Texts.Get("new_asset"), Texts.Get("update_asset") }); mode.SelectedIndex = 0; mode.SelectedIndexChanged += delegate { UpdateState(); };
            Add(exportPanel, Field("upload_mode", mode));
            upload = Button("upload"); upload.Click += async delegate { await Run(Upload); }; Add(exportPanel, upload);
            upload.Margin = new Padding(0, 7, 0, 3);
            var note = new Label { Text = Texts.Get("notes"), AutoSize = true, UseCompatibleTextRendering = false, ForeColor = SystemColors.GrayText }; Add(exportPanel, note);
            Add(layout, exportPanel);
            // Cancels only the user action, not a pending cover download.
            cancel.Text = Texts.Get("cancel"); Style(cancel); cancel.Click += delegate { if (operation != null) operation.Cancel(); }; Add(layout, cancel);
            // Caps label width at the layout width minus 4 (at least 100), so AutoSize labels wrap
            // instead of widening the pane. For example, a 260 px layout gives 256.
            EventHandler resizeText = delegate {
                int width = Math.Max(100, layout.ClientSize.Width - 4);
                foreach (Label label in new[] { state, badge, coverState, assetState, note }) label.MaximumSize = new Size(width, 0);
                actions.MaximumSize = new Size(width, 0);
            };
            foreach (Label label in new[] { state, badge, coverState, assetState }) label.UseCompatibleTextRendering = false;
            // Refreshes automatically only when a stored credential already holds an access token.
            Load += async delegate { if (loaded) return; loaded = true; if (HasAccess) await Run(Refresh); };
            layout.SizeChanged += resizeText;
            name.Text = "model";
            // Uses the active document's title when SOLIDWORKS provides one. A COM failure keeps
            // the default "model".
            try { var document = sw == null ? null : sw.ActiveDoc as IModelDoc2; if (document != null) name.Text = Path.GetFileNameWithoutExtension(document.GetTitle()); } catch (COMException) { }
            newAssetName = name.Text;
            // Records the new-asset name only for edits the user makes in new mode, and ignores
            // writes that come from SyncName.
            name.TextChanged += delegate { if (!syncingName && mode.SelectedIndex == 0) newAssetName = name.Text; };
            UpdateState();
        }

        /// <summary>
        /// Static so it can be called from field initializers. Each panel has one full-width
        /// column.
        /// </summary>
        private static TableLayoutPanel Panel() { var panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 }; panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); return panel; }
        private Button Button(string key) { var button = new Button { Name = key, Text = Texts.Get(key), UseCompatibleTextRendering = false, AutoSize = true, MinimumSize = new Size(80, 28) }; Style(button); return button; }
        private static void Style(Button button) { button.UseCompatibleTextRendering = false; button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Color.FromArgb(211, 220, 231); button.BackColor = Color.FromArgb(245, 247, 249); button.Padding = new Padding(4, 1, 4, 1); button.FlatAppearance.MouseOverBackColor = Color.FromArgb(230, 238, 244); }
        /// <summary>
        /// The colours depend on Enabled at the moment of the call, so this must be called again
        /// whenever Enabled changes. UpdateState does that for upload.
        /// </summary>
        private static void ActionStyle(Button button) {
            button.UseVisualStyleBackColor = false;
            button.BackColor = button.Enabled ? Color.FromArgb(36, 124, 157) : Color.FromArgb(235, 239, 242);
            button.ForeColor = button.Enabled ? Color.White : Color.FromArgb(130, 140, 150);
            button.FlatAppearance.BorderColor = button.BackColor;
            button.FlatAppearance.MouseOverBackColor = button.Enabled ? Color.FromArgb(28, 105, 135) : button.BackColor;
            button.FlatAppearance.MouseDownBackColor = button.Enabled ? Color.FromArgb(22, 89, 116) : button.BackColor;
        }
        /// <summary>
        /// Every child is docked to the top and given 3 px of vertical spacing.
        /// </summary>
        private static void Add(TableLayoutPanel parent, Control child) { child.Dock = DockStyle.Top; child.Margin = new Padding(0, 3, 0, 3); parent.Controls.Add(child); }
        private void Caption(TableLayoutPanel parent, string key) { Add(parent, new Label { Text = Texts.Get(key), AutoSize = true, UseCompatibleTextRendering = false }); }
        private TableLayoutPanel Field(string key, Control input)
        {
            string label = Texts.Get(key);
            var row = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2 };
            // The label column is at least 64 px for Chinese or 76 px otherwise, or the measured
            // label width plus 10. For example, a label measuring 90 gives 100.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Math.Max(Texts.Chinese ? 64 : 76, TextRenderer.MeasureText(label, Font).Width + 10)));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.Controls.Add(new Label { Text = label, AutoSize = true, UseCompatibleTextRendering = false, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 6, 0) }, 0, 0);
            input.Dock = DockStyle.Top; input.Margin = Padding.Empty;
            // Combo boxes get their row's minimum height set from their own preferred height plus
            // 2, and this is recomputed when the font changes.
            if (input is ComboBox) { input.Font = Font; row.MinimumSize = new Size(0, input.PreferredSize.Height + 2); input.FontChanged += delegate { row.MinimumSize = new Size(0, input.PreferredSize.Height + 2); }; }
            row.Controls.Add(input, 1, 0);
            return row;
        }
        private void Section(TableLayoutPanel parent, string key) { Add(parent, new Label { Text = Texts.Get(key), AutoSize = true, UseCompatibleTextRendering = false, Font = boldFont, Margin = new Padding(0, 10, 0, 3) }); }
        /// <summary>
        /// Only a non-empty access token counts as access. Being connected additionally requires a
        /// loaded context.
        /// </summary>
        private bool HasAccess { get { return !string.IsNullOrEmpty(api.Credential.AccessToken); } }
        private void UpdateState()
        {
            // Returns early once disposal has begun, because the controls it touches may already
            // be gone.
            if (IsDisposed || closing) return;
            bool access = HasAccess, connected = access && context != null, busy = operation != null;
            var selected = Selected;
            badge.Text = connected ? Texts.Get("connected", Json.Text(Json.Object(context, "tenant"), "name")) : Texts.Get(access ? "restored" : "authorize");
            badge.ForeColor = connected ? Color.FromArgb(28, 128, 76) : Color.FromArgb(95, 113, 130);
            badge.Font = connected ? boldFont : this.Font;
            // With no token, only login shows. With a token, the action buttons show. Token plus
            // context also shows the library and export sections.
            login.Visible = !access; actions.Visible = access; library.Visible = connected; exportPanel.Visible = connected;
            // Disables every top-level child while busy, then re-enables the two status labels.
            // Cancel is re-enabled on the next line.
            foreach (Control child in layout.Controls) child.Enabled = !busy;
            state.Enabled = true; badge.Enabled = true;
            cancel.Visible = busy; cancel.Enabled = busy;
            import.Enabled = !busy && connected && selected != null && selected.Kind == "STEP";
            // Upload needs an OWNER or ADMIN role. In update mode it also needs a selected STEP
            // asset.
            upload.Enabled = !busy && connected && (Json.Text(context, "role") == "OWNER" || Json.Text(context, "role") == "ADMIN") && (mode.SelectedIndex == 0 || (selected != null && selected.Kind == "STEP"));
            // Restyles both buttons after their Enabled flags change, so upload's action colours
            // match its new state.
            Style(import); import.ForeColor = ForeColor; ActionStyle(upload);
            assets.Invalidate();
            SyncName();
            assetState.Text = selected == null ? Texts.Get("no_models") : Texts.Get("step_import_note"); assetState.ForeColor = SystemColors.GrayText;
        }
        /// <summary>
        /// In update mode, the name box shows the selected asset's display name and is read-only.
        /// In new mode, it shows newAssetName again.
        /// </summary>
        private void SyncName()
        {
            syncingName = true;
            try
            {
                bool updating = mode.SelectedIndex == 1;
                name.ReadOnly = updating;
                name.BackColor = updating ? SystemColors.Control : SystemColors.Window;
                string value = updating ? (Selected == null ? "" : AssetNames.Display(Selected.Value)) : (newAssetName ?? "");
                // Writes only when the text differs, to avoid a needless TextChanged event. The
                // try/finally guarantees syncingName is reset even if this fails.
                if (name.Text != value) name.Text = value;
                hints.SetToolTip(name, updating ? Texts.Get("update_name_hint") : "");
            }
            finally { syncingName = false; }
        }
        /// <summary>
        /// Bounds-checked; returns null when nothing is selected.
        /// </summary>
        private AssetItem Selected { get { return assets.SelectedIndex >= 0 && assets.SelectedIndex < assets.Items.Count ? assets.Items[assets.SelectedIndex] as AssetItem : null; } }
        private void SelectAsset(string id)
        {
            // Selects the first row whose id matches. If none matches, the selection stays as it
            // was.
            for (int item = 0; item < assets.Items.Count; item++) if (Json.Text(((AssetItem)assets.Items[item]).Value, "id") == id) { assets.SelectedIndex = item; break; }
        }
        /// <summary>
        /// Clearing context hides the library and export sections, but only once a caller runs
        /// UpdateState.
        /// </summary>
        private void ClearLibrary()
        {
            context = null; models.Clear(); assets.Items.Clear();
            if (thumbnail != null) thumbnail.Cancel();
            SetCover(null);
        }
        /// <summary>
        /// Swaps in the new image before disposing the old one, so the box never paints a disposed
        /// image. The box is hidden when there is no image.
        /// </summary>
        private void SetCover(Image image)
        {
            Image previous = cover.Image;
            cover.Image = image;
            if (previous != null) previous.Dispose();
            cover.Visible = image != null;
        }
        private async Task LoadCover()
        {
            if (closing) return;
            // Installs a WinForms synchronization context if the thread lacks one, so code after
            // each await resumes on this thread, which owns the controls.
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext)) SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Each call replaces any earlier cover download.
            if (thumbnail != null) thumbnail.Cancel();
            SetCover(null);
            var selected = Selected;
            if (selected == null) { coverState.Text = ""; return; }
            var source = new CancellationTokenSource();
            thumbnail = source;
            coverState.Text = Texts.Get("cover_loading");
            // Uses a unique temporary name for each load, so overlapping downloads never share a
            // file.
            string temporary = Path.Combine(Path.GetTempPath(), "TELVILIN-cover-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                await api.Download(Json.Text(selected.Value, "id"), temporary, true, source.Token);
                source.Token.ThrowIfCancellationRequested();
                // Drops the result if the pane was disposed or the selection moved to another item
                // during the download.
                if (IsDisposed || !object.ReferenceEquals(Selected, selected)) return;
                // Copies the image into a Bitmap so the temporary file is released and can be
                // deleted in finally.
                using (var loaded = Image.FromFile(temporary)) SetCover(new Bitmap(loaded));
                coverState.Text = "";
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // Reports an error only if the failed download still belongs to the current
                // selection.
                if (!IsDisposed && object.ReferenceEquals(Selected, selected))
                {
                    coverState.Text = Texts.Get("cover_missing");
                    var apiError = e as ApiException;
                    // A 401 reply forgets the credential, saves the cleared credential, and drops
                    // back to the signed-out layout.
                    if (apiError != null && apiError.Status == 401) { api.Forget(); vault.Save(api.Credential); ClearLibrary(); UpdateState(); }
                }
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
                // Clears the field only if no newer load has replaced this source in the meantime.
                if (object.ReferenceEquals(thumbnail, source)) thumbnail = null;
                source.Dispose();
            }
        }
        private async Task Refresh(CancellationToken token)
        {
            // Both requests must succeed before any state changes, so a failure leaves the
            // previous library in place.
            var result = await api.Context(token);
            var assetResult = await api.Assets(token);
            if (!IsDisposed)
            {
                context = result; models.Clear();
                // Keeps only dictionary rows whose isCurrent text is "True" and whose kind is
                // "STEP". Any other row is skipped without notice.
                object rows; if (assetResult.TryGetValue("assets", out rows) && rows is IEnumerable) foreach (object value in (IEnumerable)rows) { var asset = value as Dictionary<string, object>; if (asset != null && Json.Text(asset, "isCurrent") == "True" && Json.Text(asset, "kind") == "STEP") models.Add(new AssetItem(asset)); }
                Filter(); state.Text = Texts.Get("library_count", models.Count); UpdateState();
            }
        }
        private async Task Connect(CancellationToken token)
        {
            // Saves the credential before refreshing, so the sign-in survives even if the refresh
            // fails. The code box is cleared once the exchange succeeds.
            await api.Connect(code.Text, token); vault.Save(api.Credential); code.Clear();
            await Refresh(token);
        }
        private async Task Disconnect(CancellationToken token)
        {
            await api.Disconnect(token); vault.Save(api.Credential); ClearLibrary(); state.Text = Texts.Get("disconnected");
        }
        private void Filter()
        {
            // Remembers the selected id so the same asset can be reselected after the list is
            // rebuilt.
            string selectedId = Selected == null ? "" : Json.Text(Selected.Value, "id");
            assets.BeginUpdate(); assets.Items.Clear();
            // Case-insensitive substring match on the raw "name" field. An empty search matches
            // every asset, because IndexOf of an empty string returns 0.
            foreach (var asset in models) if (Json.Text(asset.Value, "name").IndexOf(search.Text, StringComparison.CurrentCultureIgnoreCase) >= 0) assets.Items.Add(asset);
            // Shows between 2 and 4 rows. For example, 7 matches with an ItemHeight of 28 gives 4
            // × 28 + 4 = 116.
            assets.Height = Math.Max(2, Math.Min(4, assets.Items.Count)) * assets.ItemHeight + 4;
            assets.EndUpdate();
            int selected = -1;
            for (int item = 0; item < assets.Items.Count; item++) if (Json.Text(((AssetItem)assets.Items[item]).Value, "id") == selectedId) selected = item;
            // Falls back to the first row when the previous asset is filtered out. An empty list
            // also clears the cover.
            if (assets.Items.Count > 0) assets.SelectedIndex = selected >= 0 ? selected : 0; else { SetCover(null); coverState.Text = ""; }
            UpdateState();
        }
        private async Task Upload(CancellationToken token)
        {
            // Fetches the context again, so the role check uses the server's current answer.
            context = await api.Context(token);
            if (IsDisposed) return;
            // Status 0 reports the error through Run without triggering the 401 sign-out path.
            if (Json.Text(context, "role") != "OWNER" && Json.Text(context, "role") != "ADMIN") throw new ApiException("MANAGER_REQUIRED", 0);
            // The id is non-empty only in update mode with a STEP asset selected. Otherwise the
            // upload creates a new asset.
            var selected = Selected; string selectedId = mode.SelectedIndex == 1 && selected != null && selected.Kind == "STEP" ? Json.Text(selected.Value, "id") : "";
            if (mode.SelectedIndex == 1 && selectedId == "") throw new UiException("select_asset");
            if (selectedId != "")
            {
                var latest = await api.Assets(token); Dictionary<string, object> current = null;
                // Confirms the selected asset is still the current STEP version on the server
                // before a new version is uploaded on top of it.
                object rows; if (latest.TryGetValue("assets", out rows) && rows is IEnumerable) foreach (object value in (IEnumerable)rows) { var asset = value as Dictionary<string, object>; if (asset != null && Json.Text(asset, "id") == selectedId && Json.Text(asset, "isCurrent") == "True" && Json.Text(asset, "kind") == "STEP") { current = asset; break; } }
                if (current == null) throw new UiException("version_changed");
                selected.Value.Clear();
                // Replaces the row's data in place with the server's latest fields, so
                // UploadVersion and the list work from fresh values.
                foreach (var item in current) selected.Value.Add(item.Key, item.Value);
                UpdateState();
            }
            token.ThrowIfCancellationRequested(); StepExport exported = null;
            try
            {
                // The export object is disposed in finally on every path, including when the
                // upload throws.
                exported = StepExport.Current(application);
                state.Text = Texts.Get("uploading");
                long max = Json.Number(Json.Object(context, "effectivePlan"), "maxFileBytes");
                // A new asset is named from newAssetName, not from whatever the name box currently
                // shows.
                var result = selectedId == "" ? await api.Upload(exported.Path, newAssetName, max, "", token) : await api.UploadVersion(exported.Path, selected.Value, max, token);
                Dictionary<string, object> asset = Json.Object(result, "asset"); bool thumbnailReady = false;
                // Thumbnail failures do not fail the upload. Cancellation stops here, with a
                // status saying the asset was uploaded without a cover. An ApiException only
                // leaves thumbnailReady false.
                if (exported.Thumbnail != null) { try { await api.SaveThumbnail(Json.Text(asset, "id"), exported.Thumbnail, token); thumbnailReady = true; } catch (OperationCanceledException) { state.Text = Texts.Get("uploaded_cover_missing"); return; } catch (ApiException) { } }
                if (!IsDisposed)
                {
                    // Reloads the library, then selects the uploaded asset by its id.
                    await Refresh(token); SelectAsset(Json.Text(asset, "id"));
                    // Adds a cover notice only when the thumbnail was not saved, and a warnings
                    // notice only when the export reported warnings.
                    state.Text = Texts.Get("success", AssetNames.Display(asset)) + (thumbnailReady ? "" : Texts.Get("cover_upload_missing")) + (exported.Warnings == 0 ? "" : Texts.Get("warnings", exported.Warnings));
                }
            }
            finally { if (exported != null) exported.Dispose(); }
        }
        private async Task Import(CancellationToken token)
        {
            var selected = Selected;
            if (selected == null || selected.Kind != "STEP") throw new UiException("select_asset");
            // Each import gets its own folder under LocalApplicationData.
            string temporary = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELVILIN", "SolidWorks", "imports", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            string file = Path.Combine(temporary, "model-" + Guid.NewGuid().ToString("N") + ".step");
            bool opened = false;
            try
            {
                state.Text = Texts.Get("downloading");
                await api.Download(Json.Text(selected.Value, "id"), file, false, token);
                token.ThrowIfCancellationRequested();
                if (IsDisposed) return;
                StepImport.Open(application, file);
                opened = true;
                state.Text = Texts.Get("imported");
            }
            finally
            {
                // The folder is kept once StepImport.Open succeeds, and deleted on failure or
                // cancellation.
                if (!opened && Directory.Exists(temporary)) Directory.Delete(temporary, true);
            }
        }
        private async Task Run(Func<CancellationToken, Task> action)
        {
            // Only one action may run at a time. A second click while busy, or any click during
            // disposal, does nothing.
            if (operation != null || closing) return;
            if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext)) SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (var source = new CancellationTokenSource())
            {
                // operation is set before UpdateState, so the pane shows as busy and the controls
                // are disabled for the whole action.
                operation = source; UpdateState(); state.Text = Texts.Get("busy");
                try { await action(source.Token); }
                catch (OperationCanceledException) { if (!IsDisposed) state.Text = Texts.Get("cancelled"); }
                catch (Exception e)
                {
                    if (!IsDisposed)
                    {
                        state.Text = Texts.Error(e);
                        // A 401 from any action forgets and saves the credential and clears the
                        // library. The finally block then redraws the signed-out layout.
                        var apiError = e as ApiException; if (apiError != null && apiError.Status == 401) { api.Forget(); vault.Save(api.Credential); ClearLibrary(); }
                    }
                }
                finally { operation = null; UpdateState(); }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // closing is set first, so continuations still pending after an await see it and
                // stop.
                closing = true;
                if (operation != null) operation.Cancel();
                if (thumbnail != null) thumbnail.Cancel();
                api.Dispose();
                SetCover(null);
                if (brand.Image != null) { brand.Image.Dispose(); brand.Image = null; }
            }
            base.Dispose(disposing);
            // The fonts are disposed after base.Dispose, which disposes the child controls that
            // still use them.
            if (disposing) { hints.Dispose(); boldFont.Dispose(); titleFont.Dispose(); baseFont.Dispose(); }
        }
        private void DrawAsset(object sender, DrawItemEventArgs e)
        {
            // Ignores draw requests whose index is outside the list, which can happen while the
            // list is changing.
            if (e.Index < 0 || e.Index >= assets.Items.Count) return;
            var asset = (AssetItem)assets.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (var background = new SolidBrush(selected ? Color.FromArgb(221, 236, 248) : SystemColors.Window))
                e.Graphics.FillRectangle(background, e.Bounds);
            // Marks the selected row with a 3 px accent bar on its left edge.
            if (selected) using (var accent = new SolidBrush(Color.FromArgb(36, 124, 157))) e.Graphics.FillRectangle(accent, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
            string version = "STEP · v" + Json.Text(asset.Value, "revision");
            int versionWidth = TextRenderer.MeasureText(e.Graphics, version, Font, Size.Empty, TextFormatFlags.NoPadding).Width + 12;
            // The version text gets its measured width plus 12, and the name gets the rest minus
            // 16. For example, a 240 px row with a 60 px version leaves 240 − 72 − 16 = 152 for
            // the name.
            var nameRect = new Rectangle(e.Bounds.X + 8, e.Bounds.Y, Math.Max(0, e.Bounds.Width - versionWidth - 16), e.Bounds.Height);
            var versionRect = new Rectangle(e.Bounds.Right - versionWidth - 5, e.Bounds.Y, versionWidth, e.Bounds.Height);
            // The name is drawn bold when selected and shortened with an ellipsis when it does not
            // fit. NoPrefix keeps ampersands in names literal.
            TextRenderer.DrawText(e.Graphics, AssetNames.Display(asset.Value), selected ? boldFont : Font, nameRect, SystemColors.ControlText, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(e.Graphics, version, Font, versionRect, Color.FromArgb(80, 95, 110), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
            if ((e.State & DrawItemState.Focus) != 0) e.DrawFocusRectangle();
        }
    }
}
