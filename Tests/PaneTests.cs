using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorksHost;
using Telvilin.SolidWorks;
using Xunit;

namespace Telvilin.Tests
{
    public class PaneTests
    {
        /// <summary>
        /// Formats a key in English with its values, so English("library_count", 2) gives the text
        /// the status label should show for two assets.
        /// </summary>
        private static string English(string key, params object[] values) { return UiText.English.Get(key, values); }

        [Fact]
        public void ConnectRedeemsACodeSavesTheAccessAndLoadsTheLibrary()
        {
            using (var rig = new Rig().Open())
            {
                rig.Type("code", rig.Service.NewCode());
                rig.Click("connect");
                Assert.Equal(English("library_count", 0), rig.Status);
                Assert.Equal(English("connected", "Test workspace"), Ui.Run(() => rig.Find<Label>("connectionStatus").Text));
                // After connecting, the vault must hold an access token of the form Api.ValidToken
                // accepts.
                Assert.True(Api.ValidToken(rig.Vault.Load().AccessToken));
            }
        }

        [Fact]
        public async Task ConnectRefusesEmptyMalformedAndUsedCodes()
        {
            using (var rig = new Rig().Open())
            {
                // A blank code and a malformed one both get code_required.
                foreach (string code in new[] { " ", "abc" })
                {
                    rig.Type("code", code); rig.Click("connect");
                    Assert.Equal(English("code_required"), rig.Status);
                }
                // The code is redeemed once through a separate Api, so the pane's attempt is its
                // second use and must get expired_code with the code field still shown.
                string used = rig.Service.NewCode();
                await new Api(rig.Config, rig.Vault.Load()).Connect(used, CancellationToken.None);
                rig.Type("code", used); rig.Click("connect");
                Assert.Equal(English("expired_code"), rig.Status);
                Assert.True(rig.Shows("code"));
            }
        }

        [Fact]
        public void RestoredAccessListsCurrentStepAssetsAndSearchFilters()
        {
            using (var rig = new Rig())
            {
                // Access is saved before the pane opens, so the pane starts from the vault instead
                // of asking for a code.
                var api = rig.Connected();
                rig.Seed(api, "Bracket", false); rig.Seed(api, "Housing", false);
                rig.Open();
                Assert.Equal(English("library_count", 2), rig.Status);
                // BRACK must match Bracket regardless of case, and rows read as name · STEP ·
                // version.
                rig.Type("search", "BRACK");
                Assert.Equal(new[] { "Bracket · STEP · v1" }, rig.Rows);
                // After refresh the count is 3 but the search text still applies, so only Bracket
                // and Bracket2 are listed.
                rig.Seed(api, "Bracket2", false);
                rig.Click("refresh");
                Assert.Equal(English("library_count", 3), rig.Status);
                Assert.Equal(2, Ui.Run(() => rig.Find<ListBox>("assets").Items.Count));
            }
        }

        [Fact]
        public void SelectingAnAssetShowsItsThumbnailOrSaysItIsUnavailable()
        {
            using (var rig = new Rig())
            {
                var api = rig.Connected();
                // Only Bracket gets a thumbnail; the test expects the first row to show it and the
                // second, Housing, to have none.
                rig.Seed(api, "Bracket", true); rig.Seed(api, "Housing", false);
                rig.Open();
                // The cover loads after the list appears, so the test polls for it instead of
                // relying on Idle.
                Ui.Until(() => rig.Find<PictureBox>("cover").Image != null);
                Ui.Run(() => { rig.Find<ListBox>("assets").SelectedIndex = 1; });
                Ui.Until(() => rig.Find<Label>("coverStatus").Text == English("cover_missing"));
                Assert.Null(Ui.Run(() => rig.Find<PictureBox>("cover").Image));
            }
        }

        [Fact]
        public void ImportOpensTheSelectedAssetInTheHost()
        {
            using (var rig = new Rig())
            {
                rig.Seed(rig.Connected(), "Bracket", false);
                // Open returns the Rig, so the import click acts on the asset selected when the
                // list loads.
                rig.Open().Click("import");
                Assert.Equal(English("imported"), rig.Status);
                // The opened document is titled from the downloaded file, whose name the test
                // expects to begin with model-.
                Assert.StartsWith("model-", Ui.Run(() => ((IModelDoc2)Ui.Host.ActiveDoc).GetTitle()));
            }
        }

        [Fact]
        public void UploadMakesANewAssetThenANewVersionOfTheSelectedOne()
        {
            using (var rig = new Rig())
            {
                rig.Connected();
                rig.Open().Click("upload");
                Assert.Equal(English("success", "Part1"), rig.Status);
                // Export mode 1 sends the next upload as a new version of the selected asset, so
                // the list keeps one row, now at v2.
                Ui.Run(() => { rig.Find<ComboBox>("exportMode").SelectedIndex = 1; });
                rig.Click("upload");
                Assert.Equal(English("success", "Part1"), rig.Status);
                Assert.Equal(new[] { "Part1 · STEP · v2" }, rig.Rows);
                Ui.Until(() => rig.Find<PictureBox>("cover").Image != null);
            }
        }

        [Fact]
        public void UploadNeedsAPartOrAssemblyAndAManager()
        {
            using (var rig = new Rig())
            {
                rig.Connected();
                rig.Open();
                // With a drawing active, StepExport.Current throws model_required and the pane
                // shows that text in its status.
                Ui.Run(() => Ui.Host.SetActiveDocument(new Host.Document("Draw1", swDocumentTypes_e.swDocDRAWING, null, Ui.Host)));
                rig.Click("upload");
                Assert.Equal(English("model_required"), rig.Status);
            }
            using (var rig = new Rig("MEMBER"))
            {
                rig.Connected();
                rig.Open();
                Assert.False(Ui.Run(() => rig.Find<Button>("upload").Enabled));
            }
        }

        [Fact]
        public void DisconnectReleasesTheConnectionAndClearsLocalAccess()
        {
            using (var rig = new Rig())
            {
                rig.Connected();
                rig.Open().Click("disconnect");
                Assert.Equal(English("disconnected"), rig.Status);
                Assert.True(rig.Shows("code"));
                // Disconnecting leaves an empty access token in the vault, not a missing file.
                Assert.Equal("", rig.Vault.Load().AccessToken);
            }
        }

        [Fact]
        public async Task AServiceRefusalDropsBackToTheConnectView()
        {
            using (var rig = new Rig())
            {
                var api = rig.Connected();
                rig.Open();
                // The session is ended at the service through the test's own Api, which holds the
                // same credential as the pane.
                await api.Disconnect(CancellationToken.None);
                rig.Click("refresh");
                // The refusal must send the pane back to the code view and clear the saved token.
                Assert.Equal(English("expired_session"), rig.Status);
                Assert.True(rig.Shows("code"));
                Assert.Equal("", rig.Vault.Load().AccessToken);
            }
        }

        [Fact]
        public void APortalThatCannotOpenShowsTheFallbackText()
        {
            using (var rig = new Rig())
            {
                // A path that does not exist makes opening the portal fail, so the fallback text
                // must appear.
                rig.Config.PortalUrl = "/nonexistent/telvilin-portal";
                rig.Open().Click("open_portal");
                Assert.Equal(English("portal_failed"), rig.Status);
            }
        }

        /// <summary>
        /// Holds each request for 20 seconds before sending it, but the delay ends as soon as the
        /// token is cancelled.
        /// </summary>
        private sealed class SlowHandler : DelegatingHandler
        {
            public SlowHandler() : base(new HttpClientHandler()) { }
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            {
                await Task.Delay(TimeSpan.FromSeconds(20), cancel);
                return await base.SendAsync(request, cancel);
            }
        }

        [Fact]
        public void CancelStopsTheRunningTransfer()
        {
            using (var rig = new Rig(handler: new SlowHandler()).Open())
            {
                rig.Type("code", rig.Service.NewCode());
                // Both clicks run in one UI call, so cancel is pressed before the connect request
                // can finish.
                Ui.Run(() => { rig.Find<Button>("connect").PerformClick(); rig.Find<Button>("cancel").PerformClick(); });
                rig.Idle();
                Assert.Equal(English("cancelled"), rig.Status);
            }
        }

        [Fact]
        public void TextsFollowTheConfiguredLanguageOrTheHosts()
        {
            // A configured zh-CN language must give the Chinese text on the connect button.
            using (var rig = new Rig(language: "zh-CN").Open())
                Assert.Equal("连接", Ui.Run(() => rig.Find<Button>("connect").Text));
            Ui.Run(() =>
            {
                // This host reports a Chinese host language; its pane, loaded as SwAddin loads it,
                // must pick the Chinese texts and the Microsoft YaHei UI face.
                using (var host = new Host(Ui.Package, "chinese-simplified"))
                {
                    var pane = host.TaskPane.Controls.OfType<TelvilinPane>().Single();
                    Assert.True(pane.Texts.Chinese);
                    Assert.Equal("Microsoft YaHei UI", pane.Font.OriginalFontName);
                }
            });
        }
    }
}
