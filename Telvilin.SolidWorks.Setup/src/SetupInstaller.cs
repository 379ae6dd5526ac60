/*
 * Runs a bundled PowerShell install or uninstall script from the folder that holds this
 * executable, behind a small two-language Windows Forms dialog. Main shows SetupForm only for a
 * user in the Administrators role. On a button click, SetupForm checks that no "sldworks" process
 * is running and that the required files exist (Workflow.MissingFile). It then awaits
 * Workflow.Execute, which starts powershell.exe hidden with redirected UTF-8 streams and returns
 * the exit code and both streams as a Result. The busy flag stops a second run from starting and
 * blocks closing the form while a script runs.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Windows.Forms;

namespace Telvilin.SolidWorks.Setup
{
    static class Workflow
    {
        /// <summary>
        /// Wraps value in double quotes using the Windows command-line escaping rules, where
        /// backslashes are doubled only when they come before a quote. Traced: a\"b becomes
        /// "a\\\"b", C:\x\ becomes "C:\x\\", and a\b stays "a\b".
        /// </summary>
        public static string Quote(string value)
        {
            var result = new StringBuilder("\""); int slashes = 0;
            foreach (var c in value)
            {
                // Backslashes are counted rather than written, because only the next character
                // decides whether they must be doubled.
                if (c == '\\') slashes++;
                else if (c == '"') { result.Append('\\', slashes * 2 + 1); result.Append('"'); slashes = 0; }
                else { result.Append('\\', slashes); slashes = 0; result.Append(c); }
            }
            // Trailing backslashes are doubled so that they cannot escape the closing quote added
            // next.
            result.Append('\\', slashes * 2);
            return result.Append('"').ToString();
        }
        /// <summary>
        /// Accepts only "en" or "zh-CN" and throws ArgumentException for anything else. Run passes
        /// only these two values. Every path and value is quoted so that folders containing spaces
        /// survive argument parsing.
        /// </summary>
        public static string Arguments(string root, bool remove, string language)
        {
            if (language != "en" && language != "zh-CN") throw new ArgumentException("Invalid language");
            return "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Quote(Path.Combine(root, remove ? "uninstall.ps1" : "install.ps1")) + " -Directory " + Quote(root) + " -Language " + Quote(language);
        }
        /// <summary>
        /// Returns the first required file that is absent from root, in list order, or null when
        /// all are present. Uninstall checks a shorter list than install.
        /// </summary>
        public static string MissingFile(string root, bool remove)
        {
            var required = remove ? new[] { "TELVILIN.SolidWorks.dll", "uninstall.ps1", "installer-common.ps1" } : new[] { "TELVILIN.SolidWorks.dll", "install.ps1", "installer-common.ps1", "TELVILIN.SolidWorks.png", "config.json", "SolidWorks.Interop.sldworks.dll", "SolidWorks.Interop.swconst.dll", "SolidWorks.Interop.swpublished.dll", "icons/telvilin-20.png", "icons/telvilin-32.png", "icons/telvilin-40.png", "icons/telvilin-64.png", "icons/telvilin-96.png", "icons/telvilin-128.png", "icons/telvilin-brand.png" };
            foreach (var name in required) if (!File.Exists(Path.Combine(root, name))) return name;
            return null;
        }
        /// <summary>
        /// Uses the full path to Windows PowerShell under the Windows folder, so the choice of
        /// executable does not depend on PATH.
        /// </summary>
        public static ProcessStartInfo StartInfo(string root, bool remove, string language)
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var info = new ProcessStartInfo(Path.Combine(windows, "System32", "WindowsPowerShell", "v1.0", "powershell.exe"), Arguments(root, remove, language));
            info.WorkingDirectory = root;
            // Redirecting standard output and error requires UseShellExecute to be false.
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // Both streams are decoded as UTF-8 so that Chinese script messages read correctly.
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;
            return info;
        }
        /// <summary>
        /// Process.Start can throw, for example when powershell.exe cannot be found. The exception
        /// propagates to Run's catch block.
        /// </summary>
        public static async Task<Result> Execute(string root, bool remove, string language)
        {
            using (var process = new Process())
            {
                process.StartInfo = StartInfo(root, remove, language);
                process.Start();
                // Both streams are drained before waiting for exit, so a script that fills one
                // pipe buffer cannot stall while this code waits.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // Waiting runs on the thread pool so the UI thread keeps painting during the
                // script.
                await Task.Run(() => process.WaitForExit());
                return new Result { Code = process.ExitCode, Output = await output, Error = await error };
            }
        }
    }

    /// <summary>
    /// Exit code and captured text of one script run. SetupForm displays only Error.
    /// </summary>
    sealed class Result { public int Code; public string Output; public string Error; }

    sealed class SetupForm : Form
    {
        private readonly string root;
        /// <summary>
        /// status and detail share the same bounds, and Run shows exactly one of them at a time.
        /// </summary>
        private readonly Label heading = new Label { Name = "heading" }, intro = new Label { Name = "intro" }, status = new Label();
        private readonly Button install = new Button(), remove = new Button(), close = new Button();
        private readonly ComboBox language = new ComboBox { Name = "language", DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox detail = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Visible = false };
        private bool busy;
        private PictureBox picture;
        /// <summary>
        /// Index 1 is the "简体中文" entry, following the order in which the constructor adds the
        /// items.
        /// </summary>
        private bool Chinese { get { return language.SelectedIndex == 1; } }
        private string Say(string english, string chinese) { return Chinese ? chinese : english; }

        public SetupForm(string directory, string selectedLanguage = null)
        {
            root = directory;
            Text = "TELVILIN for SOLIDWORKS";
            ClientSize = new Size(520, 382);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            picture = new PictureBox { Location = new Point(24, 24), Size = new Size(42, 42), SizeMode = PictureBoxSizeMode.Zoom };
            string branding = Path.Combine(root, "icons", "telvilin-brand.png");
            // Copying into a new Bitmap and disposing the loaded image releases the lock that
            // Image.FromFile holds on the file.
            if (File.Exists(branding)) using (var source = Image.FromFile(branding)) picture.Image = new Bitmap(source);
            Controls.Add(picture);
            heading.SetBounds(80, 24, 416, 36);
            heading.Font = new Font("Segoe UI", 15, FontStyle.Bold);
            heading.ForeColor = Color.FromArgb(36, 124, 157);
            Controls.Add(heading);
            var version = new Label { Text = "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3), AutoSize = true, Location = new Point(80, 64), ForeColor = Color.FromArgb(95, 113, 130) };
            Controls.Add(version);
            language.SetBounds(320, 64, 176, 28);
            language.Items.AddRange(new object[] { "English", "简体中文" });
            Controls.Add(language);
            intro.SetBounds(24, 110, 472, 48);
            Controls.Add(intro);
            install.SetBounds(24, 184, 218, 44);
            Style(install);
            install.BackColor = Color.FromArgb(36, 124, 157);
            install.ForeColor = Color.White;
            install.Click += async (s, e) => await Run(false);
            Controls.Add(install);
            remove.SetBounds(254, 184, 242, 44);
            Style(remove);
            remove.Click += async (s, e) => await Run(true);
            Controls.Add(remove);
            status.SetBounds(24, 246, 472, 68);
            status.ForeColor = Color.FromArgb(70, 90, 110);
            Controls.Add(status);
            detail.SetBounds(24, 246, 472, 68);
            Controls.Add(detail);
            close.SetBounds(376, 324, 120, 34);
            Style(close);
            close.Click += (s, e) => Close();
            Controls.Add(close);
            // The handler is attached before SelectedIndex is first set, so that assignment raises
            // the event and ApplyLanguage fills in every caption.
            language.SelectedIndexChanged += (s, e) => ApplyLanguage();
            string culture = selectedLanguage ?? System.Globalization.CultureInfo.CurrentUICulture.Name;
            // Any culture beginning with "zh", zh-TW included, selects Chinese; every other
            // culture selects English.
            language.SelectedIndex = culture.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // The Close button is disabled during a run, but the title-bar close still works, so
            // closing is cancelled here instead.
            FormClosing += (s, e) => { if (busy) e.Cancel = true; };
        }

        private static void Style(Button button)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(211, 220, 231);
            button.BackColor = Color.FromArgb(246, 249, 251);
        }

        /// <summary>
        /// Setting the form Font changes every child control that has no font of its own; heading
        /// keeps its bold 15-point font. Status returns to "Ready.", so switching language clears
        /// any earlier result message.
        /// </summary>
        private void ApplyLanguage()
        {
            Font = new Font(Chinese ? "Microsoft YaHei UI" : "Segoe UI", 9.5f);
            heading.Text = "TELVILIN for SOLIDWORKS";
            intro.Text = Say("Close SOLIDWORKS, then choose Install or update.\nKeep this extracted folder after installation.",
                "请先关闭 SOLIDWORKS，再点击“安装或更新”。\n安装完成后请保留此解压目录。");
            install.Text = Say("Install or update", "安装或更新");
            remove.Text = Say("Uninstall", "卸载插件");
            close.Text = Say("Close", "关闭");
            status.Text = Say("Ready.", "准备就绪。");
        }

        /// <summary>
        /// Checks run in this order: re-entry, running SOLIDWORKS, missing files, then uninstall
        /// confirmation. The busy state is set only after all of them pass.
        /// </summary>
        private async Task Run(bool uninstall)
        {
            if (busy) return;
            // Matches any process named sldworks, without regard to session or user.
            if (Process.GetProcessesByName("sldworks").Length > 0)
            {
                detail.Visible = false; status.Visible = true;
                status.Text = Say("Save your work and close SOLIDWORKS first. Its running process may still be using the plugin files. Then try again.",
                    "请先保存工作并关闭 SOLIDWORKS，再重新点击。运行中的 SOLIDWORKS 可能仍占用插件文件。");
                return;
            }
            var missing = Workflow.MissingFile(root, uninstall);
            if (missing != null)
            {
                detail.Visible = false; status.Visible = true;
                status.Text = Say("Extract the complete ZIP first. Missing file: ", "请先完整解压 ZIP，缺少文件：") + missing;
                return;
            }
            if (uninstall)
            {
                var answer = MessageBox.Show(this, Say("Remove TELVILIN from SOLIDWORKS? Local settings and access data will be kept.", "从 SOLIDWORKS 卸载 TELVILIN？本地配置和访问数据会保留。"),
                    "TELVILIN", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (answer != DialogResult.OK) return;
            }
            // busy is set and the controls are disabled before the await, so clicks that arrive
            // while the script runs do nothing.
            busy = true;
            install.Enabled = remove.Enabled = close.Enabled = language.Enabled = false;
            detail.Visible = false;
            status.Visible = true;
            status.Text = uninstall ? Say("Removing TELVILIN…", "正在卸载 TELVILIN…") : Say("Installing TELVILIN…", "正在安装 TELVILIN…");
            try
            {
                var result = await Workflow.Execute(root, uninstall, Chinese ? "zh-CN" : "en");
                // Only exit code 0 counts as success. Any other code swaps in the scrollable
                // detail box showing standard error.
                if (result.Code == 0)
                {
                    status.Text = uninstall ? Say("TELVILIN was removed. Local settings and access data were retained.", "TELVILIN 已卸载，本地配置和访问数据已保留。")
                        : Say("Installation complete. Open SOLIDWORKS > Tools > Add-Ins and enable TELVILIN for SOLIDWORKS.", "安装完成。打开 SOLIDWORKS → 工具 → 插件，启用 TELVILIN for SOLIDWORKS。");
                }
                else
                {
                    status.Visible = false;
                    detail.Visible = true;
                    detail.Text = Say("The operation could not complete.\r\n", "操作未完成。\r\n") + result.Error;
                }
            }
            catch (Exception)
            {
                // The status label is already visible at this point, because detail was hidden
                // before the run began.
                status.Text = Say("The operation could not start. Extract the complete package and try again.", "操作未能启动，请完整解压安装包后重试。");
            }
            finally { busy = false; install.Enabled = true; remove.Enabled = true; close.Enabled = true; language.Enabled = true; }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the Bitmap copy made in the constructor, which the form owns.
            if (disposing && picture != null && picture.Image != null) { picture.Image.Dispose(); picture.Image = null; }
            base.Dispose(disposing);
        }
    }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A user outside the Administrators role gets no window and no message; the program
            // just exits.
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return;
            // The setup root is the directory of this executable, so the scripts and files must
            // sit next to it.
            Application.Run(new SetupForm(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)));
        }
    }
}
