using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelteRio.API.Tests
{
    /// <summary>
    /// The jobs that need no server: settings and login details files, financial year, signed data, crypto, response scanning
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// These are the names the session reads by default from the working folder; the session
        /// test relies on that.
        /// </summary>
        const string SettingFile = "E_InvoiceApiSetting.json", LoginFile = "E_InvoiceApiLoginDetails.json";

        public LibraryTests()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            File.Delete(SettingFile);
            File.Delete(LoginFile);
        }

        [Fact]
        public void SettingsAreSavedAndLoaded_MissingFileGivesEmptySettings()
        {
            // With no file, the loader returns a settings object with null fields instead of
            // throwing.
            Assert.Null(Shared.LoadAPISetting(SettingFile).AspUserId);
            Shared.SaveAPISetting(new eInvoiceAPISetting { AspUserId = "asp", BaseUrl = "http://127.0.0.1:1/core" }, SettingFile);
            Assert.Equal("http://127.0.0.1:1/core", Shared.LoadAPISetting(SettingFile).BaseUrl);
        }

        [Fact]
        public void LoginDetailsAreMergedPerIrp()
        {
            // Saving merges by IRP: saving IRP 1 again replaces its entry in place, so the list
            // keeps the order 1, 2.
            Shared.SaveAPILoginDetails(new eInvoiceAPILoginDetails { IRP = 1, UserName = "first" }, LoginFile);
            Shared.SaveAPILoginDetails(new eInvoiceAPILoginDetails { IRP = 2, UserName = "second" }, LoginFile);
            Shared.SaveAPILoginDetails(new eInvoiceAPILoginDetails { IRP = 1, UserName = "first again" }, LoginFile);
            var saved = JsonConvert.DeserializeObject<List<eInvoiceAPILoginDetails>>(File.ReadAllText(LoginFile));
            Assert.Equal(new[] { "first again", "second" }, saved.Select(x => x.UserName));
            Assert.Equal("second", Shared.LoadAPILoginDetails(2, LoginFile).UserName);
            // A missing file gives fresh details that carry the requested IRP.
            Assert.Equal(3, Shared.LoadAPILoginDetails(3, "no such file.json").IRP);
        }

        [Fact]
        public void LoadingAnIrpMissingFromTheListMakesATemplateForIt()
        {
            Shared.SaveAPILoginDetails(new eInvoiceAPILoginDetails { IRP = 1, UserName = "first", GSTIN = "27AABCB1234C1Z5" }, LoginFile);
            // For an IRP absent from a non-empty list, the template takes the requested IRP but
            // copies other fields, such as GSTIN, from the saved entry.
            var template = Shared.LoadAPILoginDetails(2, LoginFile);
            Assert.Equal(2, template.IRP);
            Assert.Equal("27AABCB1234C1Z5", template.GSTIN);
        }

        [Fact]
        public void FileOfOneObjectIsReadForAnyIrpAndSavedAsIrp1AndIrp2()
        {
            // A file holding one object instead of a list is accepted for any IRP; a later save
            // turns it into a list in which that object becomes IRP 1.
            File.WriteAllText(LoginFile, JsonConvert.SerializeObject(new eInvoiceAPILoginDetails { UserName = "single" }));
            Assert.Equal(2, Shared.LoadAPILoginDetails(2, LoginFile).IRP);
            Shared.SaveAPILoginDetails(new eInvoiceAPILoginDetails { IRP = 2, UserName = "second" }, LoginFile);
            var saved = JsonConvert.DeserializeObject<List<eInvoiceAPILoginDetails>>(File.ReadAllText(LoginFile));
            Assert.Equal(new[] { "1 single", "2 second" }, saved.Select(x => x.IRP + " " + x.UserName));
        }

        [Fact]
        public void SessionLoadsConfigFiles_SelIrpReloadsLoginDetails()
        {
            Shared.SaveAPISetting(new eInvoiceAPISetting { AspUserId = "asp" }, SettingFile);
            Shared.SaveAPILoginDetails(new eInvoiceAPILoginDetails { IRP = 1, UserName = "first" }, LoginFile);
            Shared.SaveAPILoginDetails(new eInvoiceAPILoginDetails { IRP = 2, UserName = "second" }, LoginFile);
            var session = new eInvoiceSession();
            Assert.Equal("asp", session.eInvApiSetting.AspUserId);
            Assert.Equal("first", session.eInvApiLoginDetails.UserName);
            int changedTo = 0;
            // Setting SelIRP raises SelIrpChanged with the new IRP, and the session reloads the
            // login details for it.
            session.SelIrpChanged += (s, e) => changedTo = e.SelIrp;
            session.SelIRP = 2;
            Assert.Equal(2, changedTo);
            Assert.Equal("second", session.eInvApiLoginDetails.UserName);

            // With these constructor arguments no login details are loaded, so eInvApiLoginDetails
            // stays null.
            var unloaded = new eInvoiceSession(true, false, 2);
            Assert.Null(unloaded.eInvApiLoginDetails);
        }

        [Fact]
        public void FinancialYearRunsFromAprilToMarch()
        {
            // The financial year starts on 1 April: in February 2026 the start is 2025, giving
            // "2025-2026", while in April 2026 it gives "2026-2027".
            int start = DateTime.Today.Month < 4 ? DateTime.Today.Year - 1 : DateTime.Today.Year;
            Assert.Equal(start + "-" + (start + 1), Shared.GetCurrFY());
            Assert.Equal(new DateTime(2026, 4, 1), Shared.FYStartDate("2026-2027"));
            Assert.Equal(new DateTime(2027, 3, 31), Shared.FYEndDate("2026-2027"));
        }

        [Fact]
        public void SignedInvoiceAndQrCodeAreExtracted_ParseIrnRespDrawsTheQrCode()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                string Sign(object data) => Jose.JWT.Encode(new Dictionary<string, object> { { "data", JsonConvert.SerializeObject(data) }, { "iss", "test irp" } }, rsa, Jose.JwsAlgorithm.RS256);
                var invData = new RespGenIRNInvData { Irn = "abc123", AckNo = 42, DocDtls = new ReqPlGenIRN.DocDtlsPl { No = "INV/1" } };
                var qrData = new RespGenIRNQrCodeData { Irn = "abc123", DocNo = "INV/1", ItemCnt = 2, TotInvVal = 118.5 };
                var resp = new RespPlGenIRN { Irn = "abc123", AckNo = 42, SignedInvoice = Sign(invData), SignedQRCode = Sign(qrData) };

                Assert.Equal("INV/1", eInvoiceAPI.ExtractDataFromSignedInv(resp.SignedInvoice).DocDtls.No);
                Assert.Equal(118.5, eInvoiceAPI.ExtractDataFromSignedQRCode(resp.SignedQRCode).TotInvVal);

                // 500 is the QR size and becomes the bitmap width; the drawn QR decodes back to
                // the SignedQRCode token itself, not to the extracted fields.
                var parsed = eInvoiceAPI.ParseIrnResp(JsonConvert.SerializeObject(resp), 500);
                Assert.Equal(42, parsed.ExtractedSignedInvoiceData.AckNo);
                Assert.Equal("test irp", parsed.JwtIssuer);
                Assert.Equal(2, parsed.ExtractedSignedQrCode.ItemCnt);
                Assert.Equal(500, parsed.QrCodeImage.Width);
                Assert.Equal(resp.SignedQRCode, new ZXing.BarcodeReader().Decode(parsed.QrCodeImage).Text);
            }
        }

        [Fact]
        public void AesIs256BitEcbWithPkcs7_RoundTripsDataAndSek()
        {
            // FIPS-197 example of AES-256: the first block is the known cipher text, the second is padding
            string key = Convert.ToBase64String(Enumerable.Range(0, 32).Select(i => (byte)i).ToArray());
            // The plain block is bytes 00, 11 … FF and the key is 00 … 1F; PKCS7 adds a whole
            // padding block to a full 16-byte block, hence 32 cipher bytes.
            byte[] plain = Enumerable.Range(0, 16).Select(i => (byte)(i * 0x11)).ToArray();
            byte[] cipher = Convert.FromBase64String(TPCrypto.AesEncryptBase64(Convert.ToBase64String(plain), key));
            Assert.Equal(32, cipher.Length);
            Assert.Equal("8EA2B7CA516745BFEAFC49904B496089", BitConverter.ToString(cipher, 0, 16).Replace("-", ""));

            byte[] appKey = TPCrypto.GenAesKey(), sek = TPCrypto.GenAesKey();
            Assert.Equal(32, appKey.Length);
            // Two random keys differing shows the generator does not hand back fixed bytes.
            Assert.NotEqual(appKey, sek);
            // The Sek round trip works as in login: encrypted under the AppKey and decrypted by
            // AesDecryptBase64 back to base64 text, the form used as the key for data calls.
            string encSek = TPCrypto.AesEncryptBase64(Convert.ToBase64String(sek), Convert.ToBase64String(appKey));
            string sekBase64 = TPCrypto.AesDecryptBase64(encSek, Convert.ToBase64String(appKey));
            Assert.Equal(Convert.ToBase64String(sek), sekBase64);

            // Non-ASCII text checks that AesDecryptData turns the plain bytes back into text as
            // UTF-8.
            string json = "{\"Irn\":\"ह₹\"}";
            string data = TPCrypto.AesEncryptBase64(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json)), sekBase64);
            Assert.Equal(json, TPCrypto.AesDecryptData(data, sekBase64));
        }

        [Fact]
        public void RsaEncryptsWithThePublicKeyFileOfSandboxOrProduction()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // Only the public half is written, under the sandbox name; deleting the production
                // file makes the production branch throw from File.ReadAllText.
                File.WriteAllText(TPCrypto.SandboxPubKeyFile, rsa.ToXmlString(false));
                File.Delete(TPCrypto.ProductionPubKeyFile);
                byte[] plain = System.Text.Encoding.UTF8.GetBytes("eyJVc2VyTmFtZSI6InUifQ==");
                string cipher = TPCrypto.EncryptUsingPubKey(plain, false);
                // Both sides use PKCS#1 v1.5 (fOAEP false), so the private key recovers the exact
                // bytes.
                Assert.Equal(plain, rsa.Decrypt(Convert.FromBase64String(cipher), false));
                Assert.Throws<FileNotFoundException>(() => TPCrypto.EncryptUsingPubKey(plain, true));
            }
        }

        /// <summary>
        /// Each row gives a body, an HTTP status, and the expected success flag, ErrCode and
        /// outcome; the 404 row ends in a space because StatusDescription is empty.
        /// </summary>
        [Theory]
        [InlineData(null, 0, false, "NoResponse", "No response from API. refused")]
        [InlineData("<html>Not Found</html>", 404, false, "404", "HTTP Error 404 ")]
        [InlineData("{\"status_cd\":\"0\",\"error\":{\"error_cd\":\"101\",\"message\":\"Invalid ASP\"}}", 401, false, "GSP101", "Invalid ASP")]
        [InlineData("{\"Status\":1,\"Data\":\"x\"}", 200, true, "", "Success")]
        [InlineData("{\"Status\":0,\"ErrorDetails\":[{\"ErrorCode\":\"2150\",\"ErrorMessage\":\"dup\"}]}", 200, false, "2150", "Duplicate IRN")]
        [InlineData("{\"Status\":0,\"ErrorDetails\":[{\"ErrorCode\":\"3028\",\"ErrorMessage\":\"GSTIN unknown\"}]}", 200, false, "3028", "GSTIN unknown")]
        [InlineData("{\"status\":\"0\",\"error\":\"eyJlcnJvckNvZGVzIjoiNDAwNywifQ==\"}", 200, false, "4007", "Requested e-Way Bill is not available")]
        [InlineData("{\"Status\":0,\"ErrorDetails\":[{\"ErrorCode\":\"1005\",\"ErrorMessage\":\"Invalid Token\"}]}", 200, false, "1005", "Invalid Token")]
        public async Task ScanAPIResponseReadsEachKindOfAnswer(string content, int httpStatus, bool isSuccess, string errCode, string outcome)
        {
            // A null content row becomes a transport failure: ResponseStatus Error with an
            // ErrorMessage and no body.
            var response = content == null
                ? new RestResponse { ResponseStatus = ResponseStatus.Error, ErrorMessage = "refused" }
                : new RestResponse { ResponseStatus = ResponseStatus.Completed, StatusCode = (HttpStatusCode)httpStatus, Content = content };
            // the session has no settings, so the new token that 1005 asks for can't be had and 1005 stays
            var txnLogArgs = await APITools.ScanAPIResponse(new eInvoiceSession(false, false), "Invoice", response);
            Assert.Equal(isSuccess, txnLogArgs.IsSuccess);
            Assert.Equal(errCode, txnLogArgs.ErrCode);
            Assert.Equal(outcome, txnLogArgs.OutcomeMsg);
            Assert.Equal("Invoice", txnLogArgs.ApiAction);
        }
    }
}
