/*
 * Checks input rules as direct calls, with no pane or host: token and id forms, PNG and STEP
 * inspection, upload file names, mapping of error codes to texts, service address normalisation
 * and handling of a damaged vault file. Each failure is identified by what it carries:
 * ApiException.Code for the inspections and service refusals, UiException.Key for local rules such
 * as file names, addresses and the vault.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telvilin.SolidWorks;
using Xunit;

namespace Telvilin.Tests
{
    public class RuleTests
    {
        [Fact]
        public void TokensAndIdsNeedTheirExactForm()
        {
            // A 43-character token ending in - passes, while 42 characters, or a final = in place
            // of the -, fail.
            Assert.True(Api.ValidToken(new string('a', 42) + "-"));
            Assert.False(Api.ValidToken(new string('a', 42)));
            Assert.False(Api.ValidToken(new string('a', 42) + "="));
            // The hyphenated Guid form is accepted, the 32-digit N form is refused, and null
            // returns false instead of throwing.
            Assert.True(Api.ValidId(Guid.NewGuid().ToString()));
            Assert.False(Api.ValidId(Guid.NewGuid().ToString("N")));
            Assert.False(Api.ValidId(null));
        }

        /// <summary>
        /// Runs the check and returns the code of the ApiException it must throw.
        /// </summary>
        private static string Code(Action check) { return Assert.Throws<ApiException>(check).Code; }

        [Fact]
        public void PngChecksReadTheSignatureHeaderAndSize()
        {
            // A blank 64 by 48 PNG passes every check.
            byte[] png = Ui.Png(64, 48);
            Api.InspectPng(png);
            // Twenty bytes hold the eight-byte signature but cut off the IHDR header that carries
            // width and height.
            Assert.Equal("INVALID_SERVER_RESPONSE", Code(() => Api.InspectPng(png.Take(20).ToArray())));
            // Zeroing the first byte breaks the PNG signature.
            Assert.Equal("INVALID_SERVER_RESPONSE", Code(() => Api.InspectPng(new byte[] { 0 }.Concat(png.Skip(1)).ToArray())));
            // A width of 2049 pixels is past the size the check allows.
            Assert.Equal("INVALID_SERVER_RESPONSE", Code(() => Api.InspectPng(Ui.Png(2049, 1))));
            // Appending 262,144 zero bytes puts the data over 256 KiB even though the image itself
            // is valid.
            Assert.Equal("INVALID_SERVER_RESPONSE", Code(() => Api.InspectPng(png.Concat(new byte[262144]).ToArray())));
        }

        [Fact]
        public void StepChecksReadHeaderTrailerAndLimit()
        {
            string step = Ui.Temporary("a.step", Ui.Step);
            // Ui.Step is 62 bytes, so a limit of 1000 passes and a limit of 10 fails.
            Api.InspectStep(step, 1000);
            Assert.Equal("FILE_TOO_LARGE", Code(() => Api.InspectStep(step, 10)));
            // An empty file fails with FILE_TOO_LARGE, the same code as an oversized one.
            Assert.Equal("FILE_TOO_LARGE", Code(() => Api.InspectStep(Ui.Temporary("empty.step", ""), 1000)));
            // Removing END-ISO breaks the END-ISO-10303-21 trailer, which gives INVALID_STEP.
            Assert.Equal("INVALID_STEP", Code(() => Api.InspectStep(Ui.Temporary("cut.step", Ui.Step.Replace("END-ISO", "")), 1000)));
        }

        [Fact]
        public async Task UploadNamesAreCheckedBeforeAnythingIsSent()
        {
            // An empty Credential and a discard port: any check that runs before the name rules
            // would show up here.
            var api = new Api(new Config { ServiceUrl = "http://127.0.0.1:9", TimeoutSeconds = 5 }, new Credential());
            string step = Ui.Temporary("a.step", Ui.Step);
            // Blank names, either slash, a control character and 196 characters are refused with
            // the filename key.
            foreach (string name in new[] { " ", "a/b", "a\\b", "tab\there", new string('x', 196) })
                Assert.Equal("filename", (await Assert.ThrowsAsync<UiException>(() => api.Upload(step, name, 1000, "", CancellationToken.None))).Key);
            // 195 characters passes the name rules and reaches the next failure, SESSION_EXPIRED
            // from the empty credential, so 195 is the longest name accepted.
            Assert.Equal("SESSION_EXPIRED", (await Assert.ThrowsAsync<ApiException>(() => api.Upload(step, new string('x', 195), 1000, "", CancellationToken.None))).Code);
        }

        [Fact]
        public void ErrorCodesMapToTextsInTheUsersLanguage()
        {
            var chinese = new UiText(true);
            // Several service codes share one text, and a code with no text of its own falls back
            // to a generic sentence naming the code.
            Assert.Equal(UiText.English.Get("expired_session"), UiText.English.ApiError("SOLIDWORKS_INSTALLATION_MISMATCH"));
            Assert.Equal(UiText.English.Get("permission"), UiText.English.ApiError("MANAGER_REQUIRED"));
            Assert.Equal(UiText.English.Get("server_response"), UiText.English.ApiError("HTTP_ERROR"));
            Assert.Equal("TELVILIN could not complete the operation (NEW_CODE).", UiText.English.ApiError("NEW_CODE"));
            Assert.Equal(chinese.Get("expired_code"), chinese.Error(new ApiException("PAIRING_EXPIRED", 400)));
            Assert.Equal(chinese.Get("import_failed", 7), chinese.Error(new UiException("import_failed", 7)));
            // An exception that is neither UiException nor ApiException gets the generic
            // operation_failed text.
            Assert.Equal(chinese.Get("operation_failed"), chinese.Error(new IOException("disk")));
            // Every key must format with three extra values in both languages without throwing.
            foreach (string key in UiText.Keys) { UiText.English.Get(key, 1, 2, 3); chinese.Get(key, 1, 2, 3); }
            // auto follows the host language, while a configured en wins over a Chinese host and
            // culture.
            Assert.True(UiText.Resolve("auto", "chinese-simplified", "en-US").Chinese);
            Assert.False(UiText.Resolve("en", "chinese-simplified", "zh-CN").Chinese);
        }

        [Fact]
        public void ServiceAddressesMustBeHttpsOrLocalHttpWhenAllowed()
        {
            // A trailing slash is removed from an https address.
            Assert.Equal("https://library.example/api", Config.Normalize("https://library.example/api/", false));
            Assert.Equal("http://127.0.0.1:8765", Config.Normalize("http://127.0.0.1:8765", true));
            // Plain http without permission, user info, a query, a fragment and a bare word are
            // all refused with the url key.
            foreach (string url in new[] { "http://127.0.0.1:8765", "http://library.example", "https://user@library.example", "https://library.example/?a=1", "https://library.example/#x", "library" })
                Assert.Equal("url", Assert.Throws<UiException>(() => Config.Normalize(url, false)).Key);
            Assert.Equal("url", Assert.Throws<UiException>(() => Config.Normalize("http://library.example", true)).Key);
        }

        [Fact]
        public void ADamagedVaultFileIsReportedNotReplaced()
        {
            string folder = Path.GetDirectoryName(Ui.Temporary("vault", null));
            // Loading an empty folder creates an installation id and secret, and a second load
            // returns the same id.
            var created = new Vault("https://library.example", folder).Load();
            Assert.True(Api.ValidId(created.InstallationId) && Api.ValidToken(created.InstallationSecret));
            Assert.Equal(created.InstallationId, new Vault("https://library.example", folder).Load().InstallationId);
            string file = Directory.GetFiles(folder, "*.dat").Single();
            // Three bytes stand for a damaged vault file; loading must fail with the vault key and
            // leave the bytes as they were.
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            Assert.Equal("vault", Assert.Throws<UiException>(() => new Vault("https://library.example", folder).Load()).Key);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
        }
    }
}
