using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Telvilin.SolidWorks.Setup;
using Xunit;

namespace Telvilin.Tests
{
    public class SetupTests
    {
        [Fact]
        public void QuoteEscapesEmbeddedQuotesAndTrailingBackslashes()
        {
            Assert.Equal("\"C:\\dir\\\\\"", Workflow.Quote("C:\\dir\\"));
            Assert.Equal("\"say \\\"hi\\\"\"", Workflow.Quote("say \"hi\""));
            Assert.Equal("\"a\\\\\\\"b\"", Workflow.Quote("a\\\"b"));
            Assert.Equal("\"\"", Workflow.Quote(""));
        }

        [Fact]
        public void ArgumentsNameTheScriptTheFolderAndAKnownLanguage()
        {
            string root = Path.Combine("pkg", "TELVILIN");
            Assert.Equal("-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + Path.Combine(root, "install.ps1") + "\" -Directory \"" + root + "\" -Language \"en\"", Workflow.Arguments(root, false, "en"));
            Assert.Contains(Path.Combine(root, "uninstall.ps1") + "\" -Directory", Workflow.Arguments(root, true, "zh-CN"));
            Assert.Throws<ArgumentException>(() => Workflow.Arguments(root, false, "de"));
        }

        [Fact]
        public void TheBuiltPackageIsCompleteUntilAFileIsTakenAway()
        {
            Assert.Null(Workflow.MissingFile(Ui.Package, false));
            Assert.Null(Workflow.MissingFile(Ui.Package, true));
            string copy = Copy();
            File.Delete(Path.Combine(copy, "icons", "telvilin-96.png"));
            Assert.Equal("icons/telvilin-96.png", Workflow.MissingFile(copy, false));
            Assert.Null(Workflow.MissingFile(copy, true));
            File.Delete(Path.Combine(copy, "uninstall.ps1"));
            Assert.Equal("uninstall.ps1", Workflow.MissingFile(copy, true));
        }

        [Fact]
        public void InstallWithAFileMissingSaysWhichOne()
        {
            string copy = Copy();
            File.Delete(Path.Combine(copy, "config.json"));
            string status = Ui.Run(() =>
            {
                using (var form = new SetupForm(copy, "en"))
                {
                    form.Show();
                    form.Controls.OfType<Button>().Single(button => button.Text == "Install or update").PerformClick();
                    return string.Join("|", form.Controls.OfType<Label>().Select(label => label.Text));
                }
            });
            Assert.Contains("Extract the complete ZIP first. Missing file: config.json", status);
        }

        private static string Copy()
        {
            string copy = Path.GetDirectoryName(Ui.Temporary("package", null));
            foreach (string file in Directory.GetFiles(Ui.Package, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(copy, file.Substring(Ui.Package.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return copy;
        }
    }
}
