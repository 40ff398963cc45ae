/*
 * Stand-in for the GSP's e-invoice server and the portal behind it, which can't be reached here.
 * Not the real service: a small working replacement for the tests and the example, listening on
 * 127.0.0.1, with its state in memory. It checks the ASP account and the users of portal_data.json,
 * decrypts the Authentication payload with the private key in portal_key.xml, issues Auth Tokens
 * and SEKs, and registers, signs, fetches and cancels IRNs and the e-way bills made from them.
 * Usage: PortalStub.exe PORT
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BelteRio.API;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZXing.QrCode;

namespace PortalStub
{
    public class Portal
    {
        class StubData
        {
            public string AspUserId { get; set; }
            public string AspPassword { get; set; }
            public List<User> Users { get; set; }
            public List<RespPlGetGSTIN> Taxpayers { get; set; }
        }

        class User
        {
            public string UserName { get; set; }
            public string Password { get; set; }
            public string Gstin { get; set; }
        }

        class Token
        {
            public string AuthToken;
            public User User;
            public string Sek;
            public DateTime Expiry;
        }

        class IrnRec
        {
            public RespPlGenIRN Resp;
            public RespGenIRNQrCodeData QrData;
            public string EwbStatus;
        }

        const string DateFmt = "yyyy-MM-dd HH:mm:ss";
        readonly HttpListener listener = new HttpListener();
        readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        readonly StubData data;
        readonly List<Token> tokens = new List<Token>();
        readonly Dictionary<string, IrnRec> irns = new Dictionary<string, IrnRec>();
        long lastAckNo = 112610000000000, lastEwbNo = 181000000000;

        /// <summary>
        /// Starts listening on Prefix (http://127.0.0.1:PORT/) with the key and data files of Folder
        /// </summary>
        public Portal(string Prefix, string Folder)
        {
            rsa.FromXmlString(File.ReadAllText(Path.Combine(Folder, "portal_key.xml")));
            data = JsonConvert.DeserializeObject<StubData>(File.ReadAllText(Path.Combine(Folder, "portal_data.json")));
            listener.Prefixes.Add(Prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            new Portal("http://127.0.0.1:" + args[0] + "/", AppDomain.CurrentDomain.BaseDirectory);
            Console.WriteLine("Portal stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Stop() => listener.Close();

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                try { Handle(ctx); }
                catch (Exception ex) { try { Fail(ctx, "5001", ex.Message); } catch { } }
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath, body = new StreamReader(req.InputStream).ReadToEnd();
            bool post = req.HttpMethod == "POST";
            Token token = tokens.Find(t => t.AuthToken == req.Headers["AuthToken"] && t.Expiry > DateTime.Now);
            if (req.Headers["aspid"] != data.AspUserId || req.Headers["password"] != data.AspPassword)
                Reply(ctx, new RespGSPErr { status_cd = "0", error = new RespGSPErr.GSPErr { error_cd = "101", message = "Invalid ASP Id or Password" } });
            else if (post && path.EndsWith("/auth"))
                Auth(ctx, body);
            else if (post && path.EndsWith("/VerifySignedInvoice"))
                Verify(ctx, body);
            else if (!post && path.EndsWith("/dynamicqr"))
                DynamicQr(ctx);
            else if (token == null)
                Fail(ctx, "1005");
            else if (post && path.EndsWith("/Invoice/Cancel"))
                CancelIrn(ctx, token, JsonConvert.DeserializeObject<ReqPlCancelIRN>(Decrypt(body, token)));
            else if (post && path.EndsWith("/Invoice"))
                GenIrn(ctx, token, Decrypt(body, token));
            else if (!post && path.Contains("/Invoice/irn/"))
                ReplyIrn(ctx, token, Find(token, path.Substring(path.LastIndexOf('/') + 1)));
            else if (!post && path.EndsWith("/Invoice/irnbydocdetails"))
                ReplyIrn(ctx, token, irns.Values.FirstOrDefault(r => r.QrData.SellerGstin == token.User.Gstin && r.QrData.DocTyp == req.QueryString["DocType"]
                    && r.QrData.DocNo == req.QueryString["DocNum"] && r.QrData.DocDt == req.QueryString["DocDate"]));
            else if (!post && (path.Contains("/Master/gstin/") || path.Contains("/Master/syncgstin/")))
                Gstin(ctx, token, path.Substring(path.LastIndexOf('/') + 1));
            else if (post && path.EndsWith("/ewaybill"))
                GenEwb(ctx, token, JsonConvert.DeserializeObject<ReqPlGenEwbByIRN>(Decrypt(body, token)));
            else if (!post && path.Contains("/EwayBill/IRN/"))
                GetEwb(ctx, token, Find(token, path.Substring(path.LastIndexOf('/') + 1)));
            else if (post && path.EndsWith("/ewayapi"))
                CancelEwb(ctx, token, body);
            else
                Reply(ctx, new { Status = 0, ErrorDetails = new[] { new RespErrDetailsPl { ErrorCode = "404", ErrorMessage = "No such route: " + path } } }, 404);
        }

        void Auth(HttpListenerContext ctx, string body)
        {
            AuthReqPl authReq;
            try
            {
                byte[] base64Json = rsa.Decrypt(Convert.FromBase64String((string)JObject.Parse(body)["Data"]), false);
                authReq = JsonConvert.DeserializeObject<AuthReqPl>(Encoding.UTF8.GetString(Convert.FromBase64String(Encoding.UTF8.GetString(base64Json))));
            }
            catch { Fail(ctx, "1013"); return; }
            User user = data.Users.Find(u => u.UserName == authReq.UserName && u.Password == authReq.Password);
            if (user == null) { Fail(ctx, "1008"); return; }
            Token token = tokens.FindLast(t => t.User == user && t.Expiry > DateTime.Now);
            if (token == null || authReq.ForceRefreshAccessToken)
            {
                token = new Token { AuthToken = RandomText(), User = user, Sek = Convert.ToBase64String(TPCrypto.GenAesKey()), Expiry = DateTime.Now.AddHours(6) };
                tokens.Add(token);
            }
            AuthSuccessRespPl authResp = new AuthSuccessRespPl
            {
                ClientId = data.AspUserId,
                UserName = user.UserName,
                AuthToken = token.AuthToken,
                Sek = TPCrypto.AesEncryptBase64(token.Sek, authReq.AppKey),
                TokenExpiry = token.Expiry.ToString(DateFmt)
            };
            Reply(ctx, new { Status = 1, Data = authResp });
        }

        void GenIrn(HttpListenerContext ctx, Token token, string json)
        {
            ReqPlGenIRN inv = JsonConvert.DeserializeObject<ReqPlGenIRN>(json);
            // Checks only the seller GSTIN, the item count and the document date before issuing an
            // IRN. The e-invoice portal also validates the whole invoice against its schema and
            // business rules, so an invoice this stub accepts can still be rejected there.
            if (inv.SellerDtls?.Gstin != token.User.Gstin) { Fail(ctx, "2143"); return; }
            if (!(inv.ItemList?.Count > 0)) { Fail(ctx, "2228"); return; }
            if (!DateTime.TryParseExact(inv.DocDtls?.Dt, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime docDt)) { Fail(ctx, "2144"); return; }
            int fyStart = docDt.Month < 4 ? docDt.Year - 1 : docDt.Year;
            string irn;
            using (SHA256 sha = SHA256.Create())
                irn = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(inv.SellerDtls.Gstin + fyStart + "-" + (fyStart + 1) + inv.DocDtls.Typ + inv.DocDtls.No)).Select(b => b.ToString("x2")));
            if (irns.TryGetValue(irn, out IrnRec dup))
            {
                Fail(ctx, "2150", null, new[] { new InfoDuplicateIRN { InfCd = "DUPIRN", Desc = new InfoDuplicateIRN.DuplicateIRNDesc { AckNo = dup.Resp.AckNo, AckDt = dup.Resp.AckDt, Irn = irn } } });
                return;
            }
            IrnRec rec = new IrnRec { Resp = new RespPlGenIRN { AckNo = ++lastAckNo, AckDt = DateTime.Now.ToString(DateFmt), Irn = irn, Status = "ACT" } };
            JObject signedInv = JObject.Parse(json);
            signedInv["AckNo"] = rec.Resp.AckNo;
            signedInv["AckDt"] = rec.Resp.AckDt;
            signedInv["Irn"] = irn;
            rec.QrData = new RespGenIRNQrCodeData
            {
                SellerGstin = inv.SellerDtls.Gstin,
                BuyerGstin = inv.BuyerDtls?.Gstin,
                DocNo = inv.DocDtls.No,
                DocTyp = inv.DocDtls.Typ,
                DocDt = inv.DocDtls.Dt,
                TotInvVal = inv.ValDtls?.TotInvVal ?? 0,
                ItemCnt = inv.ItemList.Count,
                MainHsnCode = inv.ItemList.OrderByDescending(i => i.TotItemVal).First().HsnCd,
                Irn = irn,
                IrnDt = rec.Resp.AckDt
            };
            rec.Resp.SignedInvoice = Sign(signedInv.ToString(Formatting.None));
            rec.Resp.SignedQRCode = Sign(JsonConvert.SerializeObject(rec.QrData));
            irns[irn] = rec;
            Ok(ctx, token, rec.Resp);
        }

        void ReplyIrn(HttpListenerContext ctx, Token token, IrnRec rec)
        {
            if (rec == null) Fail(ctx, "2148"); else Ok(ctx, token, rec.Resp);
        }

        /// <summary>
        /// Cancels an IRN at any age as long as it is active and has no active e-way bill. The
        /// e-invoice portal allows IRN cancellation only within 24 hours of generation.
        /// </summary>
        void CancelIrn(HttpListenerContext ctx, Token token, ReqPlCancelIRN cancelReq)
        {
            IrnRec rec = Find(token, cancelReq.Irn);
            if (rec == null) Fail(ctx, "2154");
            else if (rec.Resp.Status != "ACT") Fail(ctx, "2141", "IRN is already cancelled");
            else if (rec.EwbStatus == "ACT") Fail(ctx, "2230");
            else
            {
                rec.Resp.Status = "CNL";
                Ok(ctx, token, new RespPlCancelIRN { Irn = rec.Resp.Irn, CancelDate = DateTime.Now.ToString(DateFmt) });
            }
        }

        void Gstin(HttpListenerContext ctx, Token token, string gstin)
        {
            RespPlGetGSTIN taxpayer = data.Taxpayers.Find(t => t.Gstin == gstin);
            if (taxpayer == null) Fail(ctx, "3028", "GSTIN is not present in taxpayer list");
            else Ok(ctx, token, taxpayer);
        }

        void GenEwb(HttpListenerContext ctx, Token token, ReqPlGenEwbByIRN ewbReq)
        {
            IrnRec rec = Find(token, ewbReq.Irn);
            if (rec == null) Fail(ctx, "4003");
            else if (rec.Resp.Status != "ACT") Fail(ctx, "4000");
            else if (rec.EwbStatus == "ACT") Fail(ctx, "4002");
            else
            {
                // valid for one day for each 200 km or part of it
                DateTime ewbDt = DateTime.Now;
                rec.Resp.EwbNo = ++lastEwbNo;
                rec.Resp.EwbDt = ewbDt.ToString(DateFmt);
                // Counts one day for each 200 km or part of it, so 450 km gives (450 + 199) / 200
                // = 3 days. The stub adds those days at the exact time of generation, unlike the
                // e-way bill rules, where each day of validity runs to midnight.
                rec.Resp.EwbValidTill = ewbDt.AddDays((ewbReq.Distance + 199) / 200).ToString(DateFmt);
                rec.EwbStatus = "ACT";
                Ok(ctx, token, new RespPlGenEwbByIRN { EwbNo = lastEwbNo, EwbDt = rec.Resp.EwbDt, EwbValidTill = rec.Resp.EwbValidTill });
            }
        }

        void GetEwb(HttpListenerContext ctx, Token token, IrnRec rec)
        {
            if (rec?.EwbStatus == null) Fail(ctx, "4005");
            else Ok(ctx, token, new RespGetEWBByIRN { EwbNo = rec.Resp.EwbNo.Value, EwbDt = rec.Resp.EwbDt, EwbValidTill = rec.Resp.EwbValidTill, Status = rec.EwbStatus });
        }

        /// <summary>
        /// The e-way bill system's answers: status "1" with data encrypted by the Sek, or status "0" with the base64 of its errorCodes
        /// </summary>
        void CancelEwb(HttpListenerContext ctx, Token token, string body)
        {
            ReqPlWithAction reqWithAction = JsonConvert.DeserializeObject<ReqPlWithAction>(body);
            ReqPlCancelEWB cancelReq = JsonConvert.DeserializeObject<ReqPlCancelEWB>(Decrypt(body, token));
            // Any active e-way bill of the user's GSTIN can be cancelled here at any age, with no
            // time limit. The e-way bill system allows cancellation only within 24 hours of
            // generation.
            IrnRec rec = irns.Values.FirstOrDefault(r => r.Resp.EwbNo == cancelReq.ewbNo && r.EwbStatus == "ACT" && r.QrData.SellerGstin == token.User.Gstin);
            string errCode = reqWithAction.action != "CANEWB" ? "4006" : rec == null ? "4007" : null;
            if (errCode != null)
            {
                string errorCodes = JsonConvert.SerializeObject(new EWBRespErrCode { errorCodes = errCode + "," });
                Reply(ctx, new EWBRespErrPl { status = "0", error = Convert.ToBase64String(Encoding.UTF8.GetBytes(errorCodes)) });
                return;
            }
            rec.EwbStatus = "CNL";
            string json = JsonConvert.SerializeObject(new RespPlCancelEWB { ewayBillNo = cancelReq.ewbNo.ToString(), cancelDate = DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture) });
            Reply(ctx, new { status = "1", data = Encrypt(json, token) });
        }

        void Verify(HttpListenerContext ctx, string body)
        {
            VerifyRespPl verifyResp = new VerifyRespPl { IsVerified = true, Message = "Signature of the SignedInvoice is valid" };
            try { Jose.JWT.Decode((string)JObject.Parse(body)["SignedInvoice"], rsa); }
            catch (Exception ex) { verifyResp = new VerifyRespPl { IsVerified = false, Message = "Signature of the SignedInvoice does not hold: " + ex.Message }; }
            Reply(ctx, verifyResp);
        }

        /// <summary>
        /// B2C dynamic QR code: the UPI payment text of the invoice, as a PNG image
        /// </summary>
        void DynamicQr(HttpListenerContext ctx)
        {
            var query = ctx.Request.QueryString;
            string upiText = "upi://pay?pa=" + query["UpiId"] + "&pn=" + Uri.EscapeDataString(query["PayeeName"] ?? "") + "&am=" + query["InvAmt"] + "&cu=INR"
                + "&tr=" + Uri.EscapeDataString(query["InvNo"] ?? "") + "&tn=" + Uri.EscapeDataString("Invoice " + query["InvNo"] + " dated " + query["InvDt"])
                + "&gstin=" + ctx.Request.Headers["Gstin"] + "&acc=" + query["BankAc"] + "&ifsc=" + query["Ifsc"];
            int.TryParse(query["QrCodeSize"], out int size);
            ZXing.BarcodeWriter writer = new ZXing.BarcodeWriter { Format = ZXing.BarcodeFormat.QR_CODE, Options = new QrCodeEncodingOptions { Width = size, Height = size, CharacterSet = "UTF-8" } };
            using (MemoryStream png = new MemoryStream())
            {
                writer.Write(upiText).Save(png, ImageFormat.Png);
                ctx.Response.ContentType = "image/png";
                Send(ctx, png.ToArray(), 200);
            }
        }

        IrnRec Find(Token token, string irn) => irns.TryGetValue(irn ?? "", out IrnRec rec) && rec.QrData.SellerGstin == token.User.Gstin ? rec : null;

        string Sign(string json) => Jose.JWT.Encode(new Dictionary<string, object> { { "data", json }, { "iss", "IRP stand-in" } }, rsa, Jose.JwsAlgorithm.RS256);

        static string Decrypt(string body, Token token)
        {
            JObject reqPl = JObject.Parse(body);
            return TPCrypto.AesDecryptData((string)(reqPl["Data"] ?? reqPl["data"]), token.Sek);
        }

        static string Encrypt(string json, Token token) => TPCrypto.AesEncryptBase64(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)), token.Sek);

        static string RandomText() => Convert.ToBase64String(TPCrypto.GenAesKey()).Replace('+', 'A').Replace('/', 'B').TrimEnd('=');

        void Ok(HttpListenerContext ctx, Token token, object respData)
        {
            Reply(ctx, new RespPl { Status = 1, Data = Encrypt(JsonConvert.SerializeObject(respData), token) });
        }

        void Fail(HttpListenerContext ctx, string errCode, string errMsg = null, object infoDtls = null)
        {
            string msg = errMsg ?? ErrCodeDict.EinvErrCodes[errCode];
            Reply(ctx, new { Status = 0, ErrorDetails = new[] { new RespErrDetailsPl { ErrorCode = errCode, ErrorMessage = msg } }, InfoDtls = infoDtls });
        }

        void Reply(HttpListenerContext ctx, object obj, int statusCode = 200)
        {
            ctx.Response.ContentType = "application/json; charset=utf-8";
            Send(ctx, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj)), statusCode);
        }

        static void Send(HttpListenerContext ctx, byte[] content, int statusCode)
        {
            ctx.Response.StatusCode = statusCode;
            ctx.Response.ContentLength64 = content.Length;
            ctx.Response.OutputStream.Write(content, 0, content.Length);
            ctx.Response.Close();
        }
    }
}
