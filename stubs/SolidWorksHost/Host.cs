// Stand-in for SOLIDWORKS, not the CAD system: a plain WinForms host that loads the add-in from the
// package folder, creates its ISwAddin class as SOLIDWORKS would through COM and calls ConnectToSW,
// and answers the add-in's calls: the active document, a task pane area, the STEP protocol, saving
// as STEP or as a picture, and opening a STEP file. It does the host's part and no more.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace SolidWorksHost
{
    /// <summary>
    /// Runs the add-in in a WinForms window in place of SOLIDWORKS, answering its calls from form
    /// fields; where SOLIDWORKS would import, model or render geometry, it only checks names and
    /// STEP text and writes plain files.
    /// </summary>
    public sealed class Host : Form, ISldWorks
    {
        private readonly Label document = new Label { Name = "document", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        public readonly Panel TaskPane = new Panel { Name = "taskPane", Dock = DockStyle.Right, Width = 380 };
        private readonly string language;
        private readonly Dictionary<int, int> preferences = new Dictionary<int, int>();
        private ISwAddin addin;
        private object callbacks;
        private IModelDoc2 active;

        /// <summary>language: "english" or "chinese-simplified"; kind: part, assembly, drawing or none.</summary>
        public Host(string package, string language = "english", string kind = "part")
        {
            this.language = language;
            Text = "SOLIDWORKS stand-in";
            ClientSize = new Size(900, 760);
            Controls.Add(document);
            Controls.Add(TaskPane);
            swDocumentTypes_e type;
            SetActiveDocument(Enum.TryParse("swDoc" + kind.ToUpperInvariant(), out type) && type != swDocumentTypes_e.swDocNONE ? new Document(type == swDocumentTypes_e.swDocASSEMBLY ? "Assem1" : type == swDocumentTypes_e.swDocDRAWING ? "Draw1" : "Part1", type, null, this) : null);
            // SOLIDWORKS finds the add-in class by its COM registration; here it is the class that
            // implements ISwAddin.
            Type addinType = Assembly.LoadFrom(Path.Combine(package, "TELVILIN.SolidWorks.dll")).GetExportedTypes().Single(t => typeof(ISwAddin).IsAssignableFrom(t));
            addin = (ISwAddin)Activator.CreateInstance(addinType);
            if (!addin.ConnectToSW(this, 1)) addin = null;
            FormClosed += delegate { if (addin != null) addin.DisconnectFromSW(); addin = null; };
        }

        /// <summary>Makes the document active, or none with null.</summary>
        public void SetActiveDocument(IModelDoc2 model)
        {
            active = model;
            document.Text = model == null ? "No document" : model.GetTitle() + " · " + ((swDocumentTypes_e)model.GetType()).ToString().Substring(5).ToLowerInvariant();
        }

        public object ActiveDoc { get { return active; } }
        public string GetCurrentLanguage() { return language; }
        public bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie) { callbacks = AddinCallbacks; return callbacks != null; }
        /// <summary>
        /// Icon and Buttons are ignored, unlike SOLIDWORKS, which shows them; the result is the
        /// WinForms result of an OK box.
        /// </summary>
        public int SendMsgToUser2(string Message, int Icon, int Buttons) { return (int)MessageBox.Show(this, Message, Text); }

        public ITaskpaneView CreateTaskpaneView3(object ImageList, string ToolTip)
        {
            var images = ImageList as string[];
            return images != null && images.Length == 6 && images.All(File.Exists) ? new TaskpaneView(TaskPane) : null;
        }

        public bool SetUserPreferenceIntegerValue(int UserPreferenceValue, int Value)
        {
            // Any preference but the STEP protocol set to 203 or 214 gives false here, unlike
            // SOLIDWORKS, which sets many integer preferences.
            if (UserPreferenceValue != (int)swUserPreferenceIntegerValue_e.swStepAP || (Value != 203 && Value != 214)) return false;
            preferences[UserPreferenceValue] = Value;
            return true;
        }

        public IModelDoc2 LoadFile4(string FileName, string ArgString, object ImportData, ref int Errors)
        {
            Errors = 0;
            if (!File.Exists(FileName)) { Errors = (int)swFileLoadError_e.swFileNotFoundError; return null; }
            string text = File.ReadAllText(FileName);
            // ArgString and ImportData are ignored, and only the STEP start and end lines are
            // checked before the file opens as a part, unlike SOLIDWORKS, which imports the
            // geometry.
            if (!IsStep(FileName) || !text.StartsWith("ISO-10303-21;") || !text.TrimEnd().EndsWith("END-ISO-10303-21;")) { Errors = (int)swFileLoadError_e.swGenericError; return null; }
            var model = new Document(Path.GetFileNameWithoutExtension(FileName), swDocumentTypes_e.swDocPART, text, this);
            SetActiveDocument(model);
            return model;
        }

        private static bool IsStep(string path) { return new[] { ".step", ".stp" }.Contains(Path.GetExtension(path).ToLowerInvariant()); }

        private sealed class TaskpaneView : ITaskpaneView
        {
            private readonly Panel area;
            public TaskpaneView(Panel area) { this.area = area; }
            public bool DisplayWindowFromHandlex64(long WindowHandle)
            {
                Control control = Control.FromHandle(new IntPtr(WindowHandle));
                if (control == null) return false;
                control.Dock = DockStyle.Fill;
                area.Controls.Add(control);
                return true;
            }
            public bool DeleteView() { area.Controls.Clear(); return true; }
        }

        public sealed class Document : IModelDoc2, IModelDocExtension
        {
            private readonly string title, text;
            private readonly swDocumentTypes_e type;
            private readonly Host host;
            /// <summary>text: the STEP text of an imported file, or null for a new document.</summary>
            public Document(string title, swDocumentTypes_e type, string text, Host host) { this.title = title; this.type = type; this.text = text; this.host = host; }
            public string GetTitle() { return title; }
            public new int GetType() { return (int)type; }
            public IModelDocExtension Extension { get { return this; } }

            /// <summary>A plain picture of the requested size, or of 320x200 for 0.</summary>
            public bool SaveBMP(string FileNameIn, int WidthIn, int HeightIn)
            {
                // A flat picture with the title, unlike SOLIDWORKS, which saves the model view.
                using (var image = new Bitmap(WidthIn > 0 ? WidthIn : 320, HeightIn > 0 ? HeightIn : 200))
                using (var graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(Color.FromArgb(236, 242, 247));
                    graphics.DrawString(title, SystemFonts.DefaultFont, Brushes.SlateGray, 8, 8);
                    image.Save(FileNameIn, ImageFormat.Bmp);
                }
                return true;
            }

            /// <summary>Writes an ISO-10303-21 file in the schema of the host's STEP protocol.</summary>
            public bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings)
            {
                Errors = Warnings = 0;
                // Version, Options and ExportData are ignored, unlike SOLIDWORKS, which applies
                // them.
                if (!IsStep(Name)) { Errors = (int)swFileSaveError_e.swGenericSaveError; return false; }
                int protocol;
                bool ap203 = host.preferences.TryGetValue((int)swUserPreferenceIntegerValue_e.swStepAP, out protocol) && protocol == 203;
                try
                {
                    File.WriteAllText(Name, text ?? string.Join("\n", "ISO-10303-21;", "HEADER;", "FILE_DESCRIPTION(('" + title + "'),'2;1');",
                        "FILE_NAME('" + Path.GetFileName(Name) + "','" + DateTime.UtcNow.ToString("s") + "',(''),(''),'SOLIDWORKS stand-in','','');",
                        "FILE_SCHEMA(('" + (ap203 ? "CONFIG_CONTROL_DESIGN" : "AUTOMOTIVE_DESIGN") + "'));", "ENDSEC;", "DATA;",
                        "#1=APPLICATION_CONTEXT('" + (ap203 ? "configuration controlled 3d designs" : "automotive design") + "');",
                        "#2=PRODUCT_CONTEXT('',#1,'mechanical');", "#3=PRODUCT('" + title + "','" + title + "','" + type + "',(#2));", "ENDSEC;", "END-ISO-10303-21;", ""));
                    return true;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Errors = (int)swFileSaveError_e.swGenericSaveError; return false; }
            }
        }

        /// <summary>SolidWorksHost PACKAGE [--language english|chinese-simplified] [--document part|assembly|drawing|none]</summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0) { Console.Error.WriteLine("usage: SolidWorksHost PACKAGE [--language english|chinese-simplified] [--document part|assembly|drawing|none]"); return; }
            Func<string, string, string> option = (name, fallback) => { int at = Array.IndexOf(args, name); return at > 0 && at + 1 < args.Length ? args[at + 1] : fallback; };
            Application.EnableVisualStyles();
            Application.Run(new Host(Path.GetFullPath(args[0]), option("--language", "english"), option("--document", "part")));
        }
    }
}
