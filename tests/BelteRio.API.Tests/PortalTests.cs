/*
 * Runs eInvoiceAPI's online calls end to end against a local Portal server that PortalFixture
 * starts once for the PortalTests class and stops after its last test. Each test's constructor
 * writes the API settings, the saved login details and a public key file that the calls rely on.
 * The helpers Authenticated, NewInvoice, GenIRN and GenEwb build on one another, giving later
 * steps a token, a fresh document number and an IRN. SameAnswerServer takes the Portal's place
 * where a test needs one fixed status and body for every request. LoggedSession keeps every
 * transaction log entry so tests can assert on logged error codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PortalStub;
using Xunit;

namespace BelteRio.API.Tests
{
    /// <summary>
    /// Starts the portal's stand-in (stubs/PortalStub) on a free port of 127.0.0.1 for the tests of this class
    /// </summary>
    public class PortalFixture : IDisposable
    {
        public readonly string Url;
        readonly Portal portal;

        public PortalFixture()
        {
            Url = FreeUrl();
            // The Portal gets the address with a trailing slash, as HttpListener prefixes must end
            // in '/'.
            portal = new Portal(Url + "/", AppDomain.CurrentDomain.BaseDirectory);
            // GspApiBaseUrl is static, so this setting reaches every session in the process; the
            // signed-invoice test swaps it and restores it in a finally block.
            eInvoiceSession.GspApiBaseUrl = Url + "/aspapi";
        }

        public void Dispose() => portal.Stop();

        public static string FreeUrl()
        {
            // Binding to port 0 makes the operating system choose an unused port, which is read
            // back from the bound endpoint.
            var freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)freePort.LocalEndpoint).Port;
            // The probe listener is stopped at once so the port is released before the caller
            // binds it.
            freePort.Stop();
            return url;
        }
    }

    /// <summary>
    /// A server on a free port of 127.0.0.1 that gives every request the same answer: the faulty answers that the stand-in never gives
    /// </summary>
    public class SameAnswerServer : IDisposable
    {
        /// <summary>
        /// Computed at field initialisation, before the constructor adds it as a prefix.
        /// </summary>
        public readonly string Url = PortalFixture.FreeUrl();
        readonly HttpListener listener = new HttpListener();

        public SameAnswerServer(int statusCode, string content)
        {
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // A background thread does not keep the test process alive after the tests end.
            new System.Threading.Thread(() =>
            {
                // The body is encoded once and written unchanged for every request.
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(content);
                try
                {
                    while (true)
                    {
                        // GetContext blocks until a request arrives; after Dispose closes the
                        // listener it throws, and the empty catch ends the loop and the thread.
                        var ctx = listener.GetContext();
                        ctx.Response.StatusCode = statusCode;
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        // Closing the response sends the status and body to the client.
                        ctx.Response.Close();
                    }
                }
                catch { } // closed
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closing the listener is what stops the serving thread, through the exception raised in
        /// its blocked GetContext.
        /// </summary>
        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// The online jobs of eInvoiceAPI, each run against the stand-in as a calling program runs them
    /// </summary>
    public class PortalTests : IClassFixture<PortalFixture>
    {
        /// <summary>
        /// Overrides LogAPITxn to keep entries in call order, which the tests read with Last,
        /// Single and Contains.
        /// </summary>
        class LoggedSession : eInvoiceSession
        {
            public List<APITxnLogArgs> Log = new List<APITxnLogArgs>();
            public override void LogAPITxn(APITxnLogArgs e) => Log.Add(e);
        }

        /// <summary>
        /// Static, so it is shared by every test of the class; each NewInvoice call increments it
        /// before use, giving "TST/1", then "TST/2", so no two invoices repeat a document number
        /// and none is refused as a duplicate.
        /// </summary>
        static int docCount;

        static LoggedSession SessionOf(SameAnswerServer server)
        {
            var session = new LoggedSession();
            // Auth, base and cancel-EWB URLs all point at the one server, so the auth, IRN cancel
            // and EWB cancel calls all receive its fixed answer.
            session.eInvApiSetting.AuthUrl = session.eInvApiSetting.BaseUrl = session.eInvApiSetting.CancelEwbUrl = server.Url;
            // The session gets a Sek of a newly generated AES key in Base64, so it holds a key of
            // the expected form.
            session.eInvApiLoginDetails.Sek = Convert.ToBase64String(TPCrypto.GenAesKey());
            return session;
        }

        public PortalTests(PortalFixture fixture)
        {
            // Relative file names such as sample_invoice.json, portal_key.xml and
            // E_InvoiceApiLoginDetails.json are resolved next to the test binaries; xUnit builds a
            // new instance for each test, so this runs before every test.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Each part of the API gets its own path on the fixture's server: auth under /eivital,
            // IRN calls under /eicore, EWB by IRN under /eiewb and EWB cancel under /ewaybillapi.
            Shared.SaveAPISetting(new eInvoiceAPISetting
            {
                GSPName = "Stand-in Sandbox", AspUserId = "ASP_DEMO", AspPassword = "AspDemo@123",
                AuthUrl = fixture.Url + "/eivital", BaseUrl = fixture.Url + "/eicore", EwbByIRN = fixture.Url + "/eiewb", CancelEwbUrl = fixture.Url + "/ewaybillapi"
            });
            // Removing the saved details means each test starts without a token saved by an
            // earlier test; File.Delete does nothing when the file is absent.
            File.Delete("E_InvoiceApiLoginDetails.json");
            // IRP 1 here is the value the auth test later expects in the completed event's SelIrp
            // and passes to LoadAPILoginDetails.
            Shared.SaveAPILoginDetails(new eInvoiceAPILoginDetails { IRPUrl = 1, IRP = 1, UserName = "demo_seller", Password = "Seller@123", GSTIN = "27AABCB1234C1Z5" });
            using (var rsa = new RSACryptoServiceProvider())
            {
                // The XML holds the full key pair; only its public half, ToXmlString(false), is
                // written to the file the client reads, so the client encrypts with the key whose
                // private half is in portal_key.xml.
                rsa.FromXmlString(File.ReadAllText("portal_key.xml"));
                File.WriteAllText(TPCrypto.SandboxPubKeyFile, rsa.ToXmlString(false));
            }
        }

        /// <summary>
        /// A new session obtains a token from the saved settings; the assert stops the calling test
        /// here if login fails.
        /// </summary>
        static async Task<LoggedSession> Authenticated()
        {
            var session = new LoggedSession();
            Assert.True((await eInvoiceAPI.GetAuthTokenAsync(session)).IsSuccess);
            return session;
        }

        static ReqPlGenIRN NewInvoice()
        {
            // The sample is read again on every call so each invoice is a separate object with its
            // own document number.
            var invoice = JsonConvert.DeserializeObject<ReqPlGenIRN>(File.ReadAllText("sample_invoice.json"));
            invoice.DocDtls.No = "TST/" + ++docCount;
            return invoice;
        }

        static async Task<RespPlGenIRN> GenIRN(eInvoiceSession session)
        {
            var resp = await eInvoiceAPI.GenIRNAsync(session, NewInvoice());
            // TxnOutcome is the assert message, so a failure shows the reason given.
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            return resp.RespObj;
        }

        static async Task<RespPlGenEwbByIRN> GenEwb(eInvoiceSession session, string irn)
        {
            // A distance of 450 km is what gives the three-day validity checked in
            // GenEwbByIRN_ValidForADayPer200Km.
            var req = new ReqPlGenEwbByIRN { Irn = irn, Distance = 450, TransMode = "1", VehNo = "MH12AB1234", VehType = "R" };
            var resp = await eInvoiceAPI.GenEwbByIRNAsync(session, req);
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            return resp.RespObj;
        }

        [Fact]
        public async Task AuthenticateSavesTheTokenAndRaisesItsEvents()
        {
            var session = new LoggedSession();
            int starting = 0, completedIrp = 0;
            session.StartingRefreshAuthToken += (s, e) => starting++;
            session.RefreshAuthTokenCompleted += (s, e) => completedIrp = e.SelIrp;
            var resp = await eInvoiceAPI.GetAuthTokenAsync(session);
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            // Both events fire exactly once for one token request, and SelIrp matches the IRP
            // saved in the constructor.
            Assert.Equal(1, starting);
            Assert.Equal(1, completedIrp);
            // The Sek must decode to 32 bytes, the size of an AES-256 key.
            Assert.Equal(32, Convert.FromBase64String(session.eInvApiLoginDetails.Sek).Length);
            Assert.True(session.eInvApiLoginDetails.E_InvoiceTokenExp > DateTime.Now);
            // The token is also written to the saved login details, where LoadAPILoginDetails(1)
            // reads it back.
            Assert.Equal(session.eInvApiLoginDetails.AuthToken, Shared.LoadAPILoginDetails(1).AuthToken);

            // A second request while the token is still valid is refused with this outcome text.
            resp = await eInvoiceAPI.GetAuthTokenAsync(session);
            Assert.Contains("Validity of previous Auth Token is not expired", resp.TxnOutcome);
        }

        [Fact]
        public async Task GenIRNFromObjectWritesThePayloadFile_SameDocumentAgainIsDuplicate()
        {
            var session = await Authenticated();
            var invoice = NewInvoice();
            string jsonFolder = AppDomain.CurrentDomain.BaseDirectory + "EInv_Json";
            // Files are counted before the call so the check holds even when earlier tests left
            // files in EInv_Json.
            int filesBefore = Directory.Exists(jsonFolder) ? Directory.GetFiles(jsonFolder).Length : 0;
            // The final true asks for the payload file; the check below expects exactly one new
            // file in EInv_Json.
            var resp = await eInvoiceAPI.GenIRNAsync(session, invoice, 0, true);
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.Equal(filesBefore + 1, Directory.GetFiles(jsonFolder).Length);
            Assert.Equal(64, resp.RespObj.Irn.Length);
            Assert.Equal(invoice.DocDtls.No, resp.RespObj.ExtractedSignedInvoiceData.DocDtls.No);
            Assert.Equal(resp.RespObj.Irn, resp.RespObj.ExtractedSignedQrCode.Irn);
            Assert.Equal("73239390", resp.RespObj.ExtractedSignedQrCode.MainHsnCode);

            // The same invoice object carries the same document number, so the portal answers with
            // error 2150 and a DUPIRN entry whose description holds the IRN already issued.
            var dup = await eInvoiceAPI.GenIRNAsync(session, invoice);
            Assert.False(dup.IsSuccess);
            Assert.Equal("2150", dup.ErrorDetails[0].ErrorCode);
            Assert.Equal("DUPIRN", dup.InfoDetails[0].InfCd);
            Assert.Contains(resp.RespObj.Irn, JsonConvert.SerializeObject(dup.InfoDetails[0].Desc));
        }

        [Fact]
        public async Task GenIRNFromJsonString()
        {
            var session = await Authenticated();
            // The invoice is sent as a JSON string, with 300 as the QR image size that the width
            // check below expects.
            var resp = await eInvoiceAPI.GenIRNAsync(session, JsonConvert.SerializeObject(NewInvoice()), 300);
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.True(resp.RespObj.AckNo > 0);
            Assert.Equal(300, resp.RespObj.QrCodeImage.Width);
        }

        [Fact]
        public async Task CancelIRN()
        {
            var session = await Authenticated();
            var irn = await GenIRN(session);
            var resp = await eInvoiceAPI.CancelIRNIRNAsync(session, new ReqPlCancelIRN { Irn = irn.Irn, CnlRsn = "1", CnlRem = "Wrong entry" }, true);
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.Equal(irn.Irn, resp.RespObj.Irn);
            // After cancelling, a details lookup for the same IRN reports status CNL.
            Assert.Equal("CNL", (await eInvoiceAPI.GetEInvDetailsAsync(session, irn.Irn)).RespObj.Status);
        }

        [Theory]
        [InlineData(200, "{\"Status\":1,\"Data\":\"not encrypted\"}")]
        [InlineData(502, "<html>Bad Gateway</html>")]
        public async Task CancelAnswerThatCantBeReadFails(int statusCode, string content)
        {
            using (var server = new SameAnswerServer(statusCode, content))
            {
                var session = SessionOf(server);
                // Sixty-four zeros only give the request an IRN of the right length; the server
                // answers the same whatever is sent, so each cancel must fail on the answer,
                // whether unencrypted data with status 200 or an HTML body with status 502.
                Assert.False((await eInvoiceAPI.CancelIRNIRNAsync(session, new ReqPlCancelIRN { Irn = new string('0', 64), CnlRsn = "1", CnlRem = "Wrong entry" })).IsSuccess);
                Assert.False((await eInvoiceAPI.CancelEWBAsync(session, new ReqPlCancelEWB { ewbNo = 1, cancelRsnCode = 2, cancelRmrk = "Order cancelled" }, "CANEWB")).IsSuccess);
            }
        }

        [Fact]
        public async Task GetIRNDetailsByIrn_UnknownIrnFails()
        {
            var session = await Authenticated();
            var irn = await GenIRN(session);
            var resp = await eInvoiceAPI.GetEInvDetailsAsync(session, irn.Irn);
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.Equal(irn.AckNo, resp.RespObj.ExtractedSignedInvoiceData.AckNo);
            // A well-formed but unknown IRN fails, with error code 2148 in the outcome.
            resp = await eInvoiceAPI.GetEInvDetailsAsync(session, new string('0', 64));
            Assert.False(resp.IsSuccess);
            Assert.Contains("2148", resp.TxnOutcome);
        }

        [Fact]
        public async Task GetIRNDetailsByDocDetails()
        {
            var session = await Authenticated();
            var irn = await GenIRN(session);
            var doc = irn.ExtractedSignedInvoiceData.DocDtls;
            // The lookup uses the type, number and date taken from the signed invoice data, so it
            // finds the IRN just generated.
            var resp = await eInvoiceAPI.GetIRNDetailsByDocDetailsAsync(session, doc.Typ, doc.No, doc.Dt);
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.Equal(irn.Irn, resp.RespObj.Irn);
        }

        [Fact]
        public async Task GetGSTINDetails_UnknownGstinFails()
        {
            var session = await Authenticated();
            var resp = await eInvoiceAPI.GetGSTINDetailsAsync(session, "29AADCR5678D1Z2");
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.Equal("Rio Retail Stores LLP", resp.RespObj.LegalName);
            resp = await eInvoiceAPI.GetGSTINDetailsAsync(session, "07AAAAA0000A1Z1");
            Assert.False(resp.IsSuccess);
            // A refused GSTIN leaves RespObj null instead of an empty object.
            Assert.Null(resp.RespObj);
        }

        [Fact]
        public async Task SyncGSTIN()
        {
            var session = await Authenticated();
            var resp = await eInvoiceAPI.SyncGSTINAsync(session, "27AABCB1234C1Z5");
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.Equal(411001, resp.RespObj.AddrPncd);
        }

        [Fact]
        public async Task GenEwbByIRN_ValidForADayPer200Km()
        {
            var session = await Authenticated();
            var ewb = await GenEwb(session, (await GenIRN(session)).Irn);
            Assert.True(ewb.EwbNo > 0);
            // Validity is one day for each started 200 km: 200 km gives one day, 400 km two, and
            // 450 km three, so the valid-till time is exactly three days after the bill date.
            Assert.Equal(TimeSpan.FromDays(3), DateTime.Parse(ewb.EwbValidTill) - DateTime.Parse(ewb.EwbDt));
        }

        [Fact]
        public async Task GetEWBByIRN()
        {
            var session = await Authenticated();
            var irn = await GenIRN(session);
            var ewb = await GenEwb(session, irn.Irn);
            var resp = await eInvoiceAPI.GetEWBByIRNAsync(session, irn.Irn);
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.Equal(ewb.EwbNo, resp.RespObj.EwbNo);
        }

        [Fact]
        public async Task CancelEWB_CancelledAgainFailsWithTheEwayBillError()
        {
            var session = await Authenticated();
            var ewb = await GenEwb(session, (await GenIRN(session)).Irn);
            var req = new ReqPlCancelEWB { ewbNo = ewb.EwbNo, cancelRsnCode = 2, cancelRmrk = "Order cancelled" };
            var resp = await eInvoiceAPI.CancelEWBAsync(session, req, "CANEWB");
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.Equal(ewb.EwbNo.ToString(), resp.RespObj.ewayBillNo);
            resp = await eInvoiceAPI.CancelEWBAsync(session, req, "CANEWB");
            Assert.False(resp.IsSuccess);
            // The repeated cancel fails, and its error code 4007 is read from the last log entry,
            // not from ErrorDetails.
            Assert.Equal("4007", session.Log.Last().ErrCode);
        }

        [Fact]
        public async Task VerifySignedInvoice_TamperedInvoiceDoesNotHold()
        {
            var session = await Authenticated();
            var irn = await GenIRN(session);
            var resp = await eInvoiceAPI.VerifySignedInvoice(session, irn);
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.True(resp.RespObj.IsVerified, resp.RespObj.Message);
            // A signed invoice has the three dot-separated parts header.payload.signature.
            string[] parts = irn.SignedInvoice.Split('.');
            // The payload is replaced while header and signature are kept, so the signature no
            // longer matches and verification must report false.
            irn.SignedInvoice = parts[0] + "." + Jose.Base64Url.Encode(System.Text.Encoding.UTF8.GetBytes("{\"data\":\"{}\"}")) + "." + parts[2];
            Assert.False((await eInvoiceAPI.VerifySignedInvoice(session, irn)).RespObj.IsVerified);
            // The static base URL is saved so the finally block can restore it for the other
            // tests.
            string gspApiBaseUrl = eInvoiceSession.GspApiBaseUrl;
            using (var server = new SameAnswerServer(500, ""))
                try
                {
                    eInvoiceSession.GspApiBaseUrl = server.Url;
                    // With a server that answers every request with status 500, the verify call
                    // itself fails.
                    Assert.False((await eInvoiceAPI.VerifySignedInvoice(session, irn)).IsSuccess);
                }
                finally { eInvoiceSession.GspApiBaseUrl = gspApiBaseUrl; }
        }

        [Fact]
        public void DynamicB2CQrCodeHoldsThisInvoicesPayment()
        {
            var session = new LoggedSession();
            // Builds the QR image locally from payee, account, IFSC, document number and date,
            // amount 1180.5 and size 400.
            var resp = eInvoiceAPI.DynamicB2CQrCode(session, "belte@upi", "Belte Traders", "001234567890", "HDFC0001234", "B2C/77", "18/12/2026", 1180.5, 400);
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            // The image is decoded with ZXing to read back the UPI link, where values are
            // URL-encoded: the space in the name becomes %20 and the slash in "B2C/77" becomes
            // %2F.
            string upi = new ZXing.BarcodeReader().Decode(resp.RespObj).Text;
            Assert.StartsWith("upi://pay?pa=belte@upi&pn=Belte%20Traders&am=1180.5", upi);
            Assert.Contains("tr=B2C%2F77", upi);
            Assert.Contains("ifsc=HDFC0001234", upi);
        }

        [Fact]
        public async Task WrongCredentialsAreRefused()
        {
            var session = new LoggedSession();
            session.eInvApiLoginDetails.Password = "wrong";
            var resp = await eInvoiceAPI.GetAuthTokenAsync(session);
            Assert.False(resp.IsSuccess);
            // A wrong seller password gives error 1008, while a wrong ASP password below fails
            // earlier with an outcome starting "GSP101".
            Assert.Equal("1008", resp.ErrorDetails[0].ErrorCode);

            session = new LoggedSession();
            session.eInvApiSetting.AspPassword = "wrong";
            resp = await eInvoiceAPI.GetAuthTokenAsync(session);
            Assert.False(resp.IsSuccess);
            Assert.StartsWith("GSP101", resp.TxnOutcome);
        }

        [Theory]
        [InlineData(502, "<html>Bad Gateway</html>")]
        [InlineData(502, "")]
        [InlineData(200, "{\"Status\":1}")]
        public async Task AuthAnswerThatCantBeReadFailsAndIsLogged(int statusCode, string content)
        {
            using (var server = new SameAnswerServer(statusCode, content))
            {
                var session = SessionOf(server);
                Assert.False((await eInvoiceAPI.GetAuthTokenAsync(session)).IsSuccess);
                // Single requires exactly one log entry for the failed auth, and that entry must
                // be marked unsuccessful, whether the body is HTML, empty, or JSON with no data.
                Assert.False(session.Log.Single().IsSuccess);
            }
        }

        [Fact]
        public async Task StaleTokenIsRenewedAndTheRequestRepeated()
        {
            var session = await Authenticated();
            // Replacing the token makes the portal refuse the next request; the test expects
            // ARI1005 to be logged, a new token to be saved in the session, and the repeated
            // request to succeed.
            session.eInvApiLoginDetails.AuthToken = "stale-token";
            var resp = await eInvoiceAPI.GenIRNAsync(session, NewInvoice());
            Assert.True(resp.IsSuccess, resp.TxnOutcome);
            Assert.Contains(session.Log, e => e.ErrCode == "ARI1005");
            Assert.NotEqual("stale-token", session.eInvApiLoginDetails.AuthToken);
        }

        [Fact]
        public async Task ApiTxnCancelledFromStartingApiTxn()
        {
            var session = await Authenticated();
            // Setting CancleApiTxn inside the StartingApiTxn handler stops the call, and
            // CancelApiMsg appears after "Cancelled: " in the outcome.
            session.StartingApiTxn += (s, e) => { session.CancleApiTxn = true; session.CancelApiMsg = "stopped by user"; };
            var resp = await eInvoiceAPI.GetGSTINDetailsAsync(session, "29AADCR5678D1Z2");
            Assert.False(resp.IsSuccess);
            Assert.Contains("Cancelled: stopped by user", resp.TxnOutcome);
        }

        [Fact]
        public async Task EmptyUserNameStopsAuthBeforeAnyRequest()
        {
            var session = new LoggedSession();
            session.eInvApiLoginDetails.UserName = "";
            int starting = 0;
            session.StartingRefreshAuthToken += (s, e) => starting++;
            // With an empty user name the auth fails before any request, although
            // StartingRefreshAuthToken is still raised once.
            var resp = await eInvoiceAPI.GetAuthTokenAsync(session);
            Assert.False(resp.IsSuccess);
            Assert.Contains("Start Transaction Failed", resp.TxnOutcome);
            Assert.Equal(1, starting);
        }
    }
}
