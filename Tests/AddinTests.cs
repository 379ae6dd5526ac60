using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorksHost;
using Telvilin.SolidWorks;
using Xunit;

namespace Telvilin.Tests
{
    public class AddinTests
    {
        [Fact]
        public void HostLoadsTheAddinShowsThePaneAndClosingRemovesIt()
        {
            // A second host built from the same package, so the close below acts on this one and
            // not on Ui.Host.
            Ui.Run(() =>
            {
                var host = new Host(Ui.Package);
                host.Show();
                var pane = host.TaskPane.Controls.OfType<TelvilinPane>().Single();
                Assert.True(pane.Visible);
                // Closing must dispose the pane, as DisconnectFromSW does, and leave the task pane
                // with no controls.
                host.Close();
                Assert.True(pane.IsDisposed);
                Assert.Empty(host.TaskPane.Controls);
            });
        }

        [Fact]
        public void ExportsTheActivePartAsStepWithThumbnail()
        {
            using (new Rig())
            {
                // The path is carried out of the using block so the check after Dispose can see
                // whether the file is still there.
                string path = Ui.Run(() =>
                {
                    using (var export = StepExport.Current(Ui.Host))
                    {
                        // 1 << 20 is 1,048,576 bytes, the size limit the check applies.
                        Api.InspectStep(export.Path, 1 << 20);
                        Api.InspectPng(export.Thumbnail);
                        // Part1 comes from the Rig, so the STEP product name must be that title.
                        Assert.Contains("PRODUCT('Part1'", File.ReadAllText(export.Path));
                        return export.Path;
                    }
                });
                // Dispose deletes the whole temporary export folder, so the file must be gone.
                Assert.False(File.Exists(path));
            }
        }

        [Fact]
        public void ImportOpensANewDocument()
        {
            using (new Rig())
            {
                // Ui.Step holds only a STEP header and trailer; the test expects the new document
                // to be titled from the file name without its extension.
                string path = Ui.Temporary("bracket.step", Ui.Step);
                Ui.Run(() => StepImport.Open(Ui.Host, path));
                Assert.Equal("bracket", Ui.Run(() => ((IModelDoc2)Ui.Host.ActiveDoc).GetTitle()));
            }
        }

        [Fact]
        public void ExportNeedsAPartOrAssemblyOnTheAddinThread()
        {
            using (new Rig())
            {
                // A drawing reports swDocDRAWING and a null document is read as swDocNONE, so both
                // must fail the type check.
                foreach (var document in new[] { new Host.Document("Draw1", swDocumentTypes_e.swDocDRAWING, null, Ui.Host), null })
                {
                    Ui.Run(() => Ui.Host.SetActiveDocument(document));
                    Assert.Equal("model_required", Ui.Run(() => Assert.Throws<UiException>(() => StepExport.Current(Ui.Host)).Key));
                }
                // Called on the test thread, outside Ui.Run, so the thread check fails first and
                // the key is thread even though no document is active.
                Assert.Equal("thread", Assert.Throws<UiException>(() => StepExport.Current(Ui.Host)).Key);
            }
        }

        /// <summary>
        /// A part whose SaveAs fails with error code 256 and whose SaveBMP fails; it is its own
        /// Extension, so one object stands in for both interfaces.
        /// </summary>
        private sealed class UnsavableDocument : IModelDoc2, IModelDocExtension
        {
            public string GetTitle() { return "Part9"; }
            public new int GetType() { return (int)swDocumentTypes_e.swDocPART; }
            public IModelDocExtension Extension { get { return this; } }
            public bool SaveBMP(string FileNameIn, int WidthIn, int HeightIn) { return false; }
            public bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings) { Errors = 256; return false; }
        }

        [Fact]
        public void HostFailuresCarryTheHostErrorCode()
        {
            using (new Rig())
            {
                Ui.Run(() => Ui.Host.SetActiveDocument(new UnsavableDocument()));
                var export = Ui.Run(() => Assert.Throws<UiException>(() => StepExport.Current(Ui.Host)));
                Assert.Equal("export_failed", export.Key);
                // The errors value from SaveAs becomes the exception's first value.
                Assert.Equal(256, export.Values[0]);
                // A plain text file makes LoadFile4 return null, and its error code is the only
                // value the exception carries.
                var import = Ui.Run(() => Assert.Throws<UiException>(() => StepImport.Open(Ui.Host, Ui.Temporary("notes.txt", "not STEP"))));
                Assert.Equal(new object[] { (int)swFileLoadError_e.swGenericError }, import.Values);
            }
        }
    }
}
