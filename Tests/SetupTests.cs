/*
 * Tests the installer's Workflow helpers and SetupForm against the built package and against
 * copies with files removed: command-line quoting, the PowerShell argument string, detection of a
 * missing package file, and the text the form shows when a file is missing. The form is driven on
 * the shared UI thread by finding its buttons through their English captions.
 */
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
            // A trailing backslash is doubled so it does not escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            Assert.Equal("\"C:\\dir\\\\\"", Workflow.Quote("C:\\dir\\"));
            Assert.Equal("\"say \\\"hi\\\"\"", Workflow.Quote("say \"hi\""));
            // In a\"b the backslash before the quote is doubled and the quote escaped, giving
            // "a\\\"b".
            Assert.Equal("\"a\\\\\\\"b\"", Workflow.Quote("a\\\"b"));
            Assert.Equal("\"\"", Workflow.Quote(""));
        }

        [Fact]
        public void ArgumentsNameTheScriptTheFolderAndAKnownLanguage()
        {
            string root = Path.Combine("pkg", "TELVILIN");
            // The full string names install.ps1 and the folder, each quoted, with a -Language
            // value of en; de is not a known language and throws ArgumentException.
            Assert.Equal("-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + Path.Combine(root, "install.ps1") + "\" -Directory \"" + root + "\" -Language \"en\"", Workflow.Arguments(root, false, "en"));
            Assert.Contains(Path.Combine(root, "uninstall.ps1") + "\" -Directory", Workflow.Arguments(root, true, "zh-CN"));
            Assert.Throws<ArgumentException>(() => Workflow.Arguments(root, false, "de"));
        }

        [Fact]
        public void TheBuiltPackageIsCompleteUntilAFileIsTakenAway()
        {
            // The unpacked package must be complete for both install and uninstall.
            Assert.Null(Workflow.MissingFile(Ui.Package, false));
            Assert.Null(Workflow.MissingFile(Ui.Package, true));
            string copy = Copy();
            File.Delete(Path.Combine(copy, "icons", "telvilin-96.png"));
            // A missing icon stops install, reported as a forward-slash relative path, but not
            // uninstall, which still needs uninstall.ps1.
            Assert.Equal("icons/telvilin-96.png", Workflow.MissingFile(copy, false));
            Assert.Null(Workflow.MissingFile(copy, true));
            File.Delete(Path.Combine(copy, "uninstall.ps1"));
            Assert.Equal("uninstall.ps1", Workflow.MissingFile(copy, true));
        }

        [Fact]
        public void InstallWithAFileMissingSaysWhichOne()
        {
            string copy = Copy();
            // Without config.json the install button must report that file by name.
            File.Delete(Path.Combine(copy, "config.json"));
            string[] status = Ui.Run(() =>
            {
                using (var form = new SetupForm(copy, "en"))
                {
                    form.Show();
                    form.Controls.OfType<Button>().Single(button => button.Text == "Install or update").PerformClick();
                    string first = string.Join("|", form.Controls.OfType<Label>().Select(label => label.Text));
                    // An earlier failed run leaves the detail box showing in the status label's place.
                    form.Controls.OfType<Label>().Single(label => label.Text.StartsWith("Extract")).Visible = false;
                    // The detail box is shown in the label's place, so the second check reads
                    // whichever visible control holds the message.
                    form.Controls.OfType<TextBox>().Single().Visible = true;
                    File.Delete(Path.Combine(copy, "uninstall.ps1"));
                    // Uninstall with uninstall.ps1 gone must report it even with the layout left
                    // by the failed run.
                    form.Controls.OfType<Button>().Single(button => button.Text == "Uninstall").PerformClick();
                    return new[] { first, string.Join("|", form.Controls.Cast<Control>().Where(control => control.Visible).Select(control => control.Text)) };
                }
            });
            Assert.Contains("Extract the complete ZIP first. Missing file: config.json", status[0]);
            Assert.Contains("Extract the complete ZIP first. Missing file: uninstall.ps1", status[1]);
        }

        /// <summary>
        /// Copies every file of the built package, with its subfolders, into a fresh temporary
        /// folder that tests may change.
        /// </summary>
        private static string Copy()
        {
            string copy = Path.GetDirectoryName(Ui.Temporary("package", null));
            foreach (string file in Directory.GetFiles(Ui.Package, "*", SearchOption.AllDirectories))
            {
                // Substring drops the package root and the separator after it, leaving the
                // relative path.
                string target = Path.Combine(copy, file.Substring(Ui.Package.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return copy;
        }
    }
}
