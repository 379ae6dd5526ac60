using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Telvilin.SolidWorks
{
    /// <summary>
    /// The active part or assembly saved by the host as a temporary STEP file, with a PNG
    /// thumbnail of the model; Dispose deletes the temporary files.
    /// </summary>
    public sealed class StepExport : IDisposable
    {
        private readonly string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TELVILIN-export-" + Guid.NewGuid().ToString("N"));
        public string Path { get; private set; }
        /// <summary>PNG bytes, or null when the host gives no model image.</summary>
        public byte[] Thumbnail { get; private set; }
        public int Warnings { get; private set; }

        private StepExport() { }

        public static StepExport Current(ISldWorks app)
        {
            if (Thread.CurrentThread != SwAddin.MainThread) throw new UiException("thread");
            var document = app.ActiveDoc as IModelDoc2;
            int type = document == null ? (int)swDocumentTypes_e.swDocNONE : document.GetType();
            if (type != (int)swDocumentTypes_e.swDocPART && type != (int)swDocumentTypes_e.swDocASSEMBLY) throw new UiException("model_required");
            if (!app.SetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swStepAP, 214)) throw new UiException("step_protocol");
            var export = new StepExport();
            try
            {
                Directory.CreateDirectory(export.folder);
                string path = System.IO.Path.Combine(export.folder, "model.step"), bitmap = System.IO.Path.Combine(export.folder, "model.bmp");
                int errors = 0, warnings = 0;
                if (!document.Extension.SaveAs(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref errors, ref warnings)) throw new UiException("export_failed", errors);
                export.Path = path; export.Warnings = warnings;
                // 320x200 keeps even an uncompressed PNG under Api.InspectPng's 256 KiB.
                if (document.SaveBMP(bitmap, 320, 200))
                    using (var image = Image.FromFile(bitmap)) using (var png = new MemoryStream()) { image.Save(png, ImageFormat.Png); export.Thumbnail = png.ToArray(); }
                return export;
            }
            catch { export.Dispose(); throw; }
        }

        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    public static class StepImport
    {
        /// <summary>Opens the STEP file in the host as a new document.</summary>
        public static void Open(ISldWorks app, string path)
        {
            int errors = 0;
            if (app.LoadFile4(path, "", null, ref errors) == null) throw new UiException("import_failed", errors);
        }
    }
}
