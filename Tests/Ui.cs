using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using LibraryService;
using SolidWorks.Interop.swconst;
using SolidWorksHost;
using Telvilin.SolidWorks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvilin.Tests
{
    /// <summary>
    /// One UI thread for every test, as SOLIDWORKS has one: the host stand-in is loaded there with
    /// the add-in from the built package.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// A control created on the UI thread; Invoke on it runs delegates on that thread.
        /// </summary>
        private static Control marshal;
        /// <summary>
        /// The package folder found by walking up from the test binaries.
        /// </summary>
        public static readonly string Package = Path.Combine(FindRoot(), "package");
        public static readonly Host Host;

        static Ui()
        {
            // The thread touches no static member: it would wait for this constructor to end.
            var ready = new ManualResetEventSlim();
            // Results travel back through locals and are copied to Host and marshal only after the
            // wait.
            Host host = null; Control control = null; string package = Package;
            var thread = new Thread(() =>
            {
                // CreateControl forces the window handle that Invoke needs.
                control = new Control(); control.CreateControl();
                host = new Host(package); host.Show();
                // Ready is signalled before the message loop starts; delegates invoked meanwhile
                // wait in the queue until Application.Run processes them.
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            // WinForms and the COM-style host need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits at most 60 seconds for the host and add-in to load.
            if (!ready.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("The host stand-in did not load the add-in.");
            Host = host; marshal = control;
        }

        private static string FindRoot()
        {
            // Climbs one folder at a time from the test binaries until a package folder holds
            // TELVILIN.SolidWorks.dll.
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "package", "TELVILIN.SolidWorks.dll"))) folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }

        /// <summary>
        /// Invoke blocks until the delegate finishes on the UI thread and rethrows its exception to
        /// the caller, which lets Assert.Throws sit inside Run.
        /// </summary>
        public static T Run<T>(Func<T> action) { return (T)marshal.Invoke(action); }
        public static void Run(Action action) { marshal.Invoke(action); }

        public static void Until(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            // Evaluates the condition on the UI thread every 50 ms and gives up after 30 seconds.
            while (!Run(condition)) { if (clock.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException(); Thread.Sleep(50); }
        }

        /// <summary>
        /// A blank bitmap of the given size, encoded as PNG.
        /// </summary>
        public static byte[] Png(int width, int height)
        {
            using (var image = new Bitmap(width, height)) using (var stream = new MemoryStream()) { image.Save(stream, ImageFormat.Png); return stream.ToArray(); }
        }

        public static string Temporary(string name, string text)
        {
            // Each call gets its own folder, so tests reusing a name never collide.
            string folder = Path.Combine(Path.GetTempPath(), "telvilin-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            // With null text no file is written and the caller uses only the folder.
            if (text != null) File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The smallest STEP text the checks accept: header, empty sections and the trailer, 62
        /// bytes.
        /// </summary>
        public const string Step = "ISO-10303-21;\nHEADER;\nENDSEC;\nDATA;\nENDSEC;\nEND-ISO-10303-21;\n";
    }

    /// <summary>
    /// A TelvilinPane joined to the host stand-in as SwAddin joins it, against a library service
    /// stand-in on a free port, with its own vault folder.
    /// </summary>
    sealed class Rig : IDisposable
    {
        public readonly Service Service;
        public readonly Config Config;
        public readonly Vault Vault;
        public readonly int Port;
        /// <summary>
        /// Passed to the pane so a test can control its HTTP traffic; null when none is given.
        /// </summary>
        private readonly HttpMessageHandler handler;
        private Form form;
        public TelvilinPane Pane;

        /// <summary>
        /// Defaults give an owner role and English texts.
        /// </summary>
        public Rig(string role = "OWNER", string language = "en", HttpMessageHandler handler = null)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Service = new Service(Port, "Test workspace", role, 1 << 20);
            Config = new Config { ServiceUrl = "http://127.0.0.1:" + Port, PortalUrl = "http://127.0.0.1:" + Port + "/portal", AllowLocalHttp = true, TimeoutSeconds = 10, Language = language };
            Vault = new Vault(Config.ServiceUrl, Path.GetDirectoryName(Ui.Temporary("vault", null)));
            this.handler = handler;
            // Every rig starts with a part named Part1 as the host's active document.
            Ui.Run(() => Ui.Host.SetActiveDocument(new Host.Document("Part1", swDocumentTypes_e.swDocPART, null, Ui.Host)));
        }

        /// <summary>Redeems a code through Api and saves the access, as a restored session has it.</summary>
        public Api Connected()
        {
            // Loads the vault's installation identity, redeems a fresh code and stores the
            // resulting credential.
            var api = new Api(Config, Vault.Load());
            api.Connect(Service.NewCode(), CancellationToken.None).Wait();
            Vault.Save(api.Credential);
            return api;
        }

        public string Seed(Api api, string name, bool thumbnail)
        {
            // 1 << 20 is 1,048,576 bytes.
            long limit = 1 << 20;
            var row = api.Upload(Ui.Temporary(name + ".step", Ui.Step), name, limit, "", CancellationToken.None).Result;
            // The upload response holds the new asset's id in its asset object.
            string id = Json.Text(Json.Object(row, "asset"), "id");
            if (thumbnail) api.SaveThumbnail(id, Ui.Png(64, 48), CancellationToken.None).Wait();
            return id;
        }

        public Rig Open()
        {
            Ui.Run(() =>
            {
                Pane = new TelvilinPane(Ui.Host, Config, Vault, null, handler);
                // A form of 380 by 760 client pixels holds the pane.
                form = new Form { ClientSize = new Size(380, 760) };
                form.Controls.Add(Pane);
                form.Show();
            });
            // Waits for the pane's first load to end.
            Idle();
            return this;
        }

        /// <summary>
        /// Searches every nested control; Single requires exactly one match by name.
        /// </summary>
        public T Find<T>(string name) where T : Control { return (T)Pane.Controls.Find(name, true).Single(); }
        public string Status { get { return Ui.Run(() => Find<Label>("status").Text); } }
        public string[] Rows { get { return Ui.Run(() => Find<ListBox>("assets").Items.Cast<object>().Select(item => item.ToString()).ToArray()); } }
        public bool Shows(string name) { return Ui.Run(() => Find<Control>(name).Visible); }
        public void Type(string name, string text) { Ui.Run(() => { Find<Control>(name).Text = text; }); }
        /// <summary>
        /// A hidden cancel button is taken to mean no operation is running.
        /// </summary>
        public void Idle() { Ui.Until(() => !Find<Button>("cancel").Visible); }

        public void Click(string name)
        {
            Ui.Run(() => { Find<Button>(name).PerformClick(); });
            Idle();
        }

        public void Dispose()
        {
            // Disposing the form, on the UI thread, disposes the pane with it.
            Ui.Run(() => { if (form != null) form.Dispose(); });
            Service.Dispose();
        }
    }
}
