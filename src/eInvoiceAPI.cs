/*
 * Calls the e-invoice service to get an auth token, generate, fetch and cancel invoice reference
 * numbers (IRNs), generate and cancel e-way bills, look up and sync GSTINs, verify signed invoices
 * and fetch dynamic B2C QR images. GetAuthTokenAsync stores the token, its expiry, the decrypted
 * Sek and the client id on the eInvoiceSession passed in, and every other method also takes that
 * session. Most methods hand the request to SharedAPI's post or get helpers, get back raw JSON,
 * and deserialize it into a typed object wrapped in TxnRespWithObj. Signed IRN responses also go
 * through ParseIrnResp, which unpacks the JWT payloads and draws the QR bitmap.
 * VerifySignedInvoice and DynamicB2CQrCode build their own RestSharp requests with ASP credential
 * headers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using Jose;
using Newtonsoft.Json;
using RestSharp;
using ZXing.QrCode;

namespace BelteRio.API
{
    /// <summary>
    /// Has no fields of its own. Configuration, credentials and tokens are read from and written to
    /// the eInvoiceSession argument, or taken from the static eInvoiceSession.GspApiBaseUrl.
    /// </summary>
    public static class eInvoiceAPI
    {
        /// <summary>
        /// Asks for an auth token and writes it onto the session, which comes back as RespObj. With
        /// ForceRefreshAccessToken false the server can return the current token; that case is
        /// detected below and reported in the outcome message. A null session returns at once
        /// without logging. Every other path logs exactly one transaction through
        /// eInvSession.LogAPITxn before returning.
        /// </summary>
        public static async Task<TxnRespWithObj<eInvoiceSession>> GetAuthTokenAsync(eInvoiceSession eInvSession, bool ForceRefreshAccessToken = false)
        {
            bool isSuccess = false;
            AuthReqPl reqToken = new AuthReqPl();
            if (eInvSession == null) return new TxnRespWithObj<eInvoiceSession> { IsSuccess = false, TxnOutcome = "Error: E_InvoiceSession Not Valid. Please create Credentials for E_Invoice User." }; 
            // StartAPITxn gates the call. When it fails, no HTTP request is sent and its outcome
            // text becomes the logged and returned message.
            TxnResp startTxnResp = await eInvSession.StartAPITxn(true);
            APITxnLogArgs txnLogArgs;
            if (!(isSuccess = startTxnResp.IsSuccess)) txnLogArgs = APITools.SetAPITxnLogArgs("Auth", isSuccess, startTxnResp.TxnOutcome, "", "");
            else
            {
                string AuthUrl = eInvSession.eInvApiSetting.AuthUrl.ToLower() + "/auth";
                RestClient client = new RestClient(AuthUrl);
                bool IsProduction;
                // The GSP name alone sets the production flag passed to EncryptUsingPubKey.
                // "SandboxGSP" lowercases to a string containing "sandbox", so the flag is false;
                // any other name, including an empty one, gives true. GSPName must be non-null or
                // ToLower throws.
                if (eInvSession.eInvApiSetting.GSPName.ToLower().Contains("sandbox")) IsProduction = false; else IsProduction = true;
                RestRequest request = new RestRequest(Method.POST);
                eInvSession.AddApiHeaders(request, true);
                reqToken.UserName = eInvSession.eInvApiLoginDetails.UserName;
                reqToken.ForceRefreshAccessToken = ForceRefreshAccessToken;
                // A new key is made on every auth call. It is kept in Base64 on the login details
                // because the Sek in the response is decrypted with this same key further down.
                // The key also travels inside the encrypted request.
                byte[] appKey = TPCrypto.GenAesKey();
                eInvSession.eInvApiLoginDetails.AppKey = Convert.ToBase64String(appKey);
                reqToken.AppKey = Convert.ToBase64String(appKey);
                reqToken.Password = eInvSession.eInvApiLoginDetails.Password;
                string AuthJson = JsonConvert.SerializeObject(reqToken);
                // The JSON is Base64-encoded, and the UTF-8 bytes of that Base64 text are what get
                // encrypted. For example, JSON "{}" is bytes 7B 7D, Base64 "e30=", and the four
                // ASCII bytes of "e30=" go to the encryptor.
                byte[] byteAuthJson = Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(AuthJson)));

                string EncryptedAuthJson = TPCrypto.EncryptUsingPubKey(byteAuthJson, IsProduction);
                // The encrypted string is sent as the Data member of a ReqPl body instead of the
                // raw login fields.
                ReqPl reqAuthPayload = new ReqPl { Data = EncryptedAuthJson };
                request.AddBody(reqAuthPayload);

                IRestResponse response = await client.ExecuteTaskAsync(request);
                // ScanAPIResponse turns the HTTP response into log arguments, and their IsSuccess
                // decides the branch below. The body is still deserialized on failure so that
                // error details can be read from it.
                txnLogArgs = await APITools.ScanAPIResponse(eInvSession, "Auth", response);
                RespAuthPl respPl;
                // A body that is not valid JSON ends the call here. isSuccess is forced false
                // inside the argument list, and the session is returned even though no token was
                // stored.
                try { respPl = JsonConvert.DeserializeObject<RespAuthPl>(response.Content); }
                catch (Exception cex)
                {
                    txnLogArgs = APITools.SetAPITxnLogArgs("Auth", isSuccess = false, cex.Message + " - Error While Deserializing Responce", txnLogArgs.ErrCode, response.Content);
                    eInvSession.LogAPITxn(txnLogArgs);
                    return new TxnRespWithObj<eInvoiceSession> { IsSuccess = isSuccess, TxnOutcome = txnLogArgs.OutcomeMsg, RespObj = eInvSession };
                }

                if (isSuccess = txnLogArgs.IsSuccess)
                {
                    try {
                        // The comparison happens before the stored token is overwritten, so an
                        // unchanged token is reported with the expiry kept from the previous call.
                        if (respPl.Data.AuthToken == eInvSession.eInvApiLoginDetails.AuthToken) txnLogArgs.OutcomeMsg = "Validity of previous Auth Token is not expired. It will expire on :" + eInvSession.eInvApiLoginDetails.E_InvoiceTokenExp.ToString();
                        // The expiry must be exactly "yyyy-MM-dd HH:mm:ss" in 24-hour form. Any
                        // other shape throws FormatException, which the catch below turns into a
                        // failed result although the HTTP call succeeded. Fields assigned earlier
                        // in this block stay updated when a later step throws.
                        eInvSession.eInvApiLoginDetails.E_InvoiceTokenExp = DateTime.ParseExact(respPl.Data.TokenExpiry, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        eInvSession.eInvApiLoginDetails.AuthToken = respPl.Data.AuthToken;
                        // The Sek is decrypted with the AppKey stored before the request was sent.
                        // A wrong key or malformed Base64 throws into the same catch.
                        eInvSession.eInvApiLoginDetails.Sek = TPCrypto.AesDecryptBase64(respPl.Data.Sek, eInvSession.eInvApiLoginDetails.AppKey);
                        eInvSession.eInvApiSetting.client_id = respPl.Data.ClientId;
                        eInvSession.eInvApiLoginDetails.UserName = respPl.Data.UserName;
                        // The file is written only when the session loaded its login details from
                        // the config file, so the next load picks up the new token and Sek.
                        if (eInvSession.LoadAPILoginDetailsFromConfigFile) Shared.SaveAPILoginDetails(eInvSession.eInvApiLoginDetails, "E_InvoiceApiLoginDetails.json");
                        // The session is notified with the IRP value only after the token, expiry,
                        // Sek, client id and user name are all in place.
                        eInvSession.AuthTokenRefreshed(eInvSession.eInvApiLoginDetails.IRP);
                        // Rebuilding the log arguments with an empty code keeps only the message,
                        // so the returned outcome shows no server error code.
                        txnLogArgs = APITools.SetAPITxnLogArgs("Auth", isSuccess, txnLogArgs.OutcomeMsg, "", "");
                    }
                    catch (Exception dex) { txnLogArgs.IsSuccess = isSuccess = false; txnLogArgs.OutcomeMsg = "Error while decrypting or decoding received data. " + dex.Message; }                
                }
                else
                {
                    // Error details are copied only when there is a non-empty code that does not
                    // contain "GSP". The ?. guards a null deserialization result.
                    if (!string.IsNullOrEmpty(txnLogArgs.ErrCode) && !txnLogArgs.ErrCode.Contains("GSP")) txnLogArgs.ErrorDetails = respPl?.ErrorDetails;
                }
            }
            eInvSession.LogAPITxn(txnLogArgs);
            // The outcome joins code and message with a space. Code "1005" and message "Invalid
            // Token" give "1005 Invalid Token"; on success the code is empty, so the text starts
            // with a space.
            return new TxnRespWithObj<eInvoiceSession> { IsSuccess = isSuccess, TxnOutcome = txnLogArgs.ErrCode + " " + txnLogArgs.OutcomeMsg, RespObj = eInvSession, ErrorDetails = txnLogArgs.ErrorDetails };
        }
        #region GENERATE E INVOICE IRN    
        /// <summary>
        /// Sends a typed invoice to the "Invoice" segment through SharedAPI, which returns the raw
        /// response JSON in RespObj. LogJsonFile is passed straight through. On success the JSON is
        /// fully parsed, including the decoded signed data and the QR image.
        /// </summary>
        public static async Task<TxnRespWithObj<RespPlGenIRN>> GenIRNAsync(eInvoiceSession eInvSession, ReqPlGenIRN InvGen, int QrCodeSize = 0, bool LogJsonFile = false)
        {
            bool isSuccess = false;
            string strOutcome = "Errors in EInvoice Generation.";
            string UrlSegments = "Invoice";
            TxnRespWithObj<string> TxnResp = await SharedAPI.PostAPIAsync<ReqPlGenIRN>(eInvSession, UrlSegments, InvGen, LogJsonFile);
            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess)
            {
                TxnRespWithObj<RespPlGenIRN> txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                try
                {
                    // When ParseIrnResp throws, the catch deserializes the same JSON plainly. The
                    // caller still gets the IRN fields without decoded JWT data or QR image, but
                    // with IsSuccess false.
                    RespPlGenIRN respPlGenIRN = ParseIrnResp(TxnResp.RespObj, QrCodeSize);
                    txnRespWithObj.RespObj = respPlGenIRN;
                    txnRespWithObj.IsSuccess = isSuccess;
                    txnRespWithObj.TxnOutcome = strOutcome;
                }
                catch (Exception ex)
                {
                    txnRespWithObj.TxnOutcome = "Error while parsing Irn Responce" + ex.Message;
                    txnRespWithObj.IsSuccess = false;
                    txnRespWithObj.RespObj = JsonConvert.DeserializeObject<RespPlGenIRN>(TxnResp.RespObj);
                }

                return txnRespWithObj;
            }
            else
            {
                // A failed call returns an empty RespPlGenIRN rather than null, plus the error and
                // info details from SharedAPI, so callers can read properties without a null
                // check.
                TxnRespWithObj<RespPlGenIRN> txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                RespPlGenIRN respPlGenIRN = new RespPlGenIRN();
                txnRespWithObj.IsSuccess = false;
                txnRespWithObj.TxnOutcome = strOutcome;
                txnRespWithObj.RespObj = respPlGenIRN;
                txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                return txnRespWithObj;
            }
        }


        /// <summary>
        /// Same flow as the typed overload, but posts JsonPayload exactly as given, has no
        /// LogJsonFile switch, and also copies InfoDetails and ErrorDetails on the success and
        /// parse-failure paths.
        /// </summary>
        public static async Task<TxnRespWithObj<RespPlGenIRN>> GenIRNAsync(eInvoiceSession eInvSession, string JsonPayload, int QrCodeSize = 0)
        {
            bool isSuccess = false;
            string strOutcome = "Errors in IRN Generation.";
            string UrlSegments = "Invoice";
            TxnRespWithObj<string> TxnResp = await SharedAPI.PostAPIAsync(eInvSession, UrlSegments, JsonPayload);
            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess)
            {
                TxnRespWithObj<RespPlGenIRN> txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                try
                {
                    RespPlGenIRN respPlGenIRN = ParseIrnResp(TxnResp.RespObj, QrCodeSize);
                    txnRespWithObj.RespObj = respPlGenIRN;
                    txnRespWithObj.IsSuccess = isSuccess;
                    txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                    txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                    txnRespWithObj.TxnOutcome = strOutcome;
                }
                catch (Exception ex)
                {
                    txnRespWithObj.TxnOutcome = "Error while parsing Irn Responce" + ex.Message;
                    txnRespWithObj.IsSuccess = false;
                    txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                    txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                    txnRespWithObj.RespObj = JsonConvert.DeserializeObject<RespPlGenIRN>(TxnResp.RespObj);
                }

                return txnRespWithObj;
            }
            else
            {
                TxnRespWithObj<RespPlGenIRN> txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                RespPlGenIRN respPlGenIRN = new RespPlGenIRN();
                txnRespWithObj.IsSuccess = false;
                txnRespWithObj.TxnOutcome = strOutcome;
                txnRespWithObj.RespObj = respPlGenIRN;
                txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                return txnRespWithObj;
            }
        }

        /// <summary>
        /// Jose reads the payload segment of the signed token. No key is supplied, so the signature
        /// is only decoded, never checked. The payload's data member holds the invoice as a JSON
        /// string, which is why there are two deserialization steps.
        /// </summary>
        public static RespGenIRNInvData ExtractDataFromSignedInv(string SignedInvoice)
        {
            string jwtPayload = Jose.JWT.Payload(SignedInvoice, true);
            ExtractedRespGenIRN extractedDt = JsonConvert.DeserializeObject<ExtractedRespGenIRN>(jwtPayload);
            RespGenIRNInvData signedData = JsonConvert.DeserializeObject<RespGenIRNInvData>(extractedDt.data);
            return signedData;
        }

        /// <summary>
        /// Same two-step unpacking as for the signed invoice, applied to the signed QR token and
        /// yielding the QR data fields.
        /// </summary>
        public static RespGenIRNQrCodeData ExtractDataFromSignedQRCode(string SignedQRCode)
        {
            string jwtPayload = Jose.JWT.Payload(SignedQRCode, true);
            ExtractedRespGenIRN extractedDt = JsonConvert.DeserializeObject<ExtractedRespGenIRN>(jwtPayload);
            RespGenIRNQrCodeData signedData = JsonConvert.DeserializeObject<RespGenIRNQrCodeData>(extractedDt.data);
            return signedData;
        }

        /// <summary>
        /// Deserializes an IRN response, decodes both signed tokens into their data objects, and
        /// renders the QR bitmap. Any exception from the JSON, the tokens or the barcode writer
        /// propagates, and each caller catches it.
        /// </summary>
        public static RespPlGenIRN ParseIrnResp(string RespContent, int QrCodeSize)
        {
            RespPlGenIRN respPlGenIRN = JsonConvert.DeserializeObject<RespPlGenIRN>(RespContent);
            string jwtPayload = Jose.JWT.Payload(respPlGenIRN.SignedInvoice, true);
            ExtractedRespGenIRN extractedDt = JsonConvert.DeserializeObject<ExtractedRespGenIRN>(jwtPayload);
            respPlGenIRN.ExtractedSignedInvoiceData = JsonConvert.DeserializeObject<RespGenIRNInvData>(extractedDt.data);
            // Only the issuer of the invoice token is recorded; the QR token's iss claim is read
            // but not kept.
            respPlGenIRN.JwtIssuer = extractedDt.iss;
            jwtPayload = Jose.JWT.Payload(respPlGenIRN.SignedQRCode, true);
            extractedDt = JsonConvert.DeserializeObject<ExtractedRespGenIRN>(jwtPayload);
            respPlGenIRN.ExtractedSignedQrCode = JsonConvert.DeserializeObject<RespGenIRNQrCodeData>(extractedDt.data);
            // QrCodeSize sets both width and height. ECI is disabled, so no ECI marker is written
            // into the symbol, while the content is still encoded as UTF-8.
            QrCodeEncodingOptions options = new QrCodeEncodingOptions
            {
                DisableECI = true,
                CharacterSet = "UTF-8",
                Width = QrCodeSize,
                Height = QrCodeSize,
            };
            var barcodeWriter = new ZXing.BarcodeWriter()
            {
                Options = options,
                Format = ZXing.BarcodeFormat.QR_CODE
            };
            // The QR encodes the signed QR token text itself, not the decoded fields. The writer's
            // bitmap is copied into a new Bitmap and then disposed by the using, so the returned
            // image belongs to respPlGenIRN and the caller must dispose it.
            using (Bitmap qrCodeBitmap = barcodeWriter.Write(respPlGenIRN.SignedQRCode))
                respPlGenIRN.QrCodeImage = new Bitmap(qrCodeBitmap);
            return respPlGenIRN;
        }
        #endregion

        #region CANCEL E INVOICE IRN    
        /// <summary>
        /// Posts a cancel request to "/Invoice/Cancel". On a deserialization failure RespObj stays
        /// null and the outcome is the exception message. A failed call returns an empty
        /// RespPlCancelIRN with only the outcome text, without ErrorDetails or InfoDetails.
        /// </summary>
        public static async Task<TxnRespWithObj<RespPlCancelIRN>> CancelIRNIRNAsync(eInvoiceSession eInvSession, ReqPlCancelIRN reqPlCancelIRN, bool LogJsonFile = false)
        {
            bool isSuccess = false;
            string strOutcome = "Errors in EInvoice Cancelation.";
            RespPlCancelIRN respPlCancelIRN = new RespPlCancelIRN();
            string UrlSegments = "/Invoice/Cancel";
            TxnRespWithObj<string> TxnResp = await SharedAPI.PostAPIAsync<ReqPlCancelIRN>(eInvSession, UrlSegments, reqPlCancelIRN, LogJsonFile);
            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess)
            {
                TxnRespWithObj<RespPlCancelIRN> txnRespWithObj = new TxnRespWithObj<RespPlCancelIRN>();
                try
                {
                    respPlCancelIRN = JsonConvert.DeserializeObject<RespPlCancelIRN>(TxnResp.RespObj);
                    txnRespWithObj.RespObj = respPlCancelIRN;
                    txnRespWithObj.IsSuccess = isSuccess;
                    txnRespWithObj.TxnOutcome = strOutcome;
                }
                catch (Exception ex)
                {
                    txnRespWithObj.TxnOutcome = ex.Message;
                    txnRespWithObj.IsSuccess = false;
                }

                return txnRespWithObj;
            }
            else
            {
                TxnRespWithObj<RespPlCancelIRN> txnRespWithObj = new TxnRespWithObj<RespPlCancelIRN>();
                respPlCancelIRN = new RespPlCancelIRN();
                txnRespWithObj.IsSuccess = false;
                txnRespWithObj.TxnOutcome = strOutcome;
                txnRespWithObj.RespObj = respPlCancelIRN;
                return txnRespWithObj;
            }
        }

        #endregion

        #region GET IRN DETAILS
        /// <summary>
        /// Fetches an IRN with a GET to "/Invoice/irn/" followed by the IRN as given, logged under
        /// the action name "irn". Success is parsed exactly like generation, QR image included,
        /// with the same plain-deserialization fallback when parsing throws.
        /// </summary>
        public static async Task<TxnRespWithObj<RespPlGenIRN>> GetEInvDetailsAsync(eInvoiceSession eInvSession, string IRN , int QrCodeSize = 0 )
        {
            bool isSuccess = false;
            string strOutcome = "";
            string APIAction = "irn";
            TxnRespWithObj<string> TxnResp = await SharedAPI.GetApiAsync(eInvSession, "/Invoice/irn/" + IRN, APIAction);
            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess)
            {
                TxnRespWithObj<RespPlGenIRN> txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                try
                {
                    RespPlGenIRN respPlGenIRN = ParseIrnResp(TxnResp.RespObj, QrCodeSize);
                    txnRespWithObj.RespObj = respPlGenIRN;
                    txnRespWithObj.IsSuccess = isSuccess;
                    txnRespWithObj.TxnOutcome = strOutcome;
                }
                catch (Exception ex)
                {
                    txnRespWithObj.TxnOutcome = "Error while parsing Irn Responce" + ex.Message;
                    txnRespWithObj.IsSuccess = false;
                    txnRespWithObj.RespObj = JsonConvert.DeserializeObject<RespPlGenIRN>(TxnResp.RespObj);
                }
                return txnRespWithObj;
            }
            else
            {
                TxnRespWithObj<RespPlGenIRN> txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                // This copies a value that is always false, because this branch runs only when
                // TxnResp.IsSuccess is false.
                txnRespWithObj.IsSuccess = TxnResp.IsSuccess;
                txnRespWithObj.RespObj = new RespPlGenIRN();
                txnRespWithObj.TxnOutcome = TxnResp.TxnOutcome;
                txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                return txnRespWithObj;
            }
        }
        #endregion

        #region GET GSTIN DETAILS
        /// <summary>
        /// GSTIN lookup. RespObj is null on every failure path. A deserialization exception's own
        /// message is discarded and replaced by a fixed outcome text, and no error or info details
        /// are passed back.
        /// </summary>
        public static async Task<TxnRespWithObj<RespPlGetGSTIN>> GetGSTINDetailsAsync(eInvoiceSession eInvSession, string GSTIN)
        {
            bool isSuccess = false;
            string strOutcome = "";
            string APIAction = "GetGSTINDetails";
            RespPlGetGSTIN respPlGetGSTIN = null;
            string UrlSegment = "/Master/gstin/" + GSTIN;
            TxnRespWithObj<string> TxnResp = await SharedAPI.GetApiAsync(eInvSession, UrlSegment, APIAction);
            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess)
            {
                try
                {
                    respPlGetGSTIN = JsonConvert.DeserializeObject<RespPlGetGSTIN>(TxnResp.RespObj);
                }
                catch
                {
                    strOutcome = "Erroe while decoading or decrypting data";
                    isSuccess = false;
                }
            }

            return new TxnRespWithObj<RespPlGetGSTIN> { IsSuccess = isSuccess, TxnOutcome = strOutcome, RespObj = respPlGetGSTIN };
        }
        #endregion

        #region GET EWB BY IRN

        /// <summary>
        /// Reads the e-way bill tied to an IRN from "/EwayBill/IRN/" plus the number. It follows
        /// the GSTIN lookup pattern: a null RespObj and a fixed message when parsing fails.
        /// </summary>
        public static async Task<TxnRespWithObj<RespGetEWBByIRN>> GetEWBByIRNAsync(eInvoiceSession eInvSession, string IRN_No)
        {
            bool isSuccess = false;
            string strOutcome = "";
            string APIAction = "GetEWBByIRN";
            RespGetEWBByIRN respPlGetEWB = null;
            string UrlSegment = "/EwayBill/IRN/" + IRN_No;
            TxnRespWithObj<string> TxnResp = await SharedAPI.GetApiAsync(eInvSession, UrlSegment, APIAction);
            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess)
            {
                try
                {
                    respPlGetEWB = JsonConvert.DeserializeObject<RespGetEWBByIRN>(TxnResp.RespObj);
                }
                catch
                {
                    strOutcome = "Erroe while decoading or decrypting data";
                    isSuccess = false;
                }
            }

            return new TxnRespWithObj<RespGetEWBByIRN> { IsSuccess = isSuccess, TxnOutcome = strOutcome, RespObj = respPlGetEWB };
        }

        #endregion

        #region SYNC GSTIN
        /// <summary>
        /// Uses the same response type as the GSTIN lookup but calls "/Master/syncgstin/" under its
        /// own action name, so the two are logged separately.
        /// </summary>
        public static async Task<TxnRespWithObj<RespPlGetGSTIN>> SyncGSTINAsync(eInvoiceSession eInvSession, string GSTIN)
        {
            bool isSuccess = false;
            string strOutcome = "";
            string APIAction = "SyncGSTIN";
            RespPlGetGSTIN respPlSyncGSTIN = null;
            string UrlSegment = "/Master/syncgstin/" + GSTIN;
            TxnRespWithObj<string> TxnResp = await SharedAPI.GetApiAsync(eInvSession, UrlSegment, APIAction);
            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess)
            {
                try
                {
                    respPlSyncGSTIN = JsonConvert.DeserializeObject<RespPlGetGSTIN>(TxnResp.RespObj);
                }
                catch
                {
                    strOutcome = "Erroe while decoading or decrypting data";
                    isSuccess = false;
                }
            }

            return new TxnRespWithObj<RespPlGetGSTIN> { IsSuccess = isSuccess, TxnOutcome = strOutcome, RespObj = respPlSyncGSTIN };
        }
        #endregion

        #region GENERATE EWB BY IRN    
        /// <summary>
        /// Posts an e-way bill request to "ewaybill". On success only InfoDetails is copied. When
        /// deserialization throws, RespObj stays null and the outcome is the exception message.
        /// </summary>
        public static async Task<TxnRespWithObj<RespPlGenEwbByIRN>> GenEwbByIRNAsync(eInvoiceSession eInvSession, ReqPlGenEwbByIRN reqPlGenEwbByIRN, bool LogJsonFile = false)
        {
            string UrlSegments = "ewaybill";
            TxnRespWithObj<string> TxnResp = await SharedAPI.PostAPIAsync<ReqPlGenEwbByIRN>(eInvSession, UrlSegments, reqPlGenEwbByIRN, LogJsonFile);
            if (TxnResp.IsSuccess)
            {
                TxnRespWithObj<RespPlGenEwbByIRN> txnRespWithObj = new TxnRespWithObj<RespPlGenEwbByIRN>();
                try
                {
                    txnRespWithObj.RespObj = JsonConvert.DeserializeObject<RespPlGenEwbByIRN>(TxnResp.RespObj);
                    txnRespWithObj.IsSuccess = TxnResp.IsSuccess;
                    txnRespWithObj.TxnOutcome = TxnResp.TxnOutcome;
                    txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                }
                catch (Exception ex)
                {
                    txnRespWithObj.TxnOutcome = ex.Message;
                    txnRespWithObj.IsSuccess = false;
                }                
                return txnRespWithObj;
            }
            else
            {
                TxnRespWithObj<RespPlGenEwbByIRN> txnRespWithObj = new TxnRespWithObj<RespPlGenEwbByIRN>();
                RespPlGenEwbByIRN respPlGenEwbByIRN = new RespPlGenEwbByIRN();
                txnRespWithObj.IsSuccess = TxnResp.IsSuccess;
                txnRespWithObj.TxnOutcome = TxnResp.TxnOutcome;
                txnRespWithObj.RespObj = respPlGenEwbByIRN;
                txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                return txnRespWithObj;
            }
        }

        #endregion

        #region CANCEL E WAY BILL    
        /// <summary>
        /// Uses PostAPIWithActionAsync, which receives the caller's action string along with the
        /// "ewayapi" segment. On failure an empty RespPlCancelEWB is returned with the server's
        /// error and info details.
        /// </summary>
        public static async Task<TxnRespWithObj<RespPlCancelEWB>> CancelEWBAsync(eInvoiceSession eInvSession, ReqPlCancelEWB reqPlCancelEWB, string action, bool LogJsonFile = false)
        {
            bool isSuccess = false;
            string strOutcome = "Errors in cancel EWB";
            string UrlSegments = "ewayapi";
            TxnRespWithObj<string> TxnResp = await SharedAPI.PostAPIWithActionAsync<ReqPlCancelEWB>(eInvSession, UrlSegments, reqPlCancelEWB, action, LogJsonFile);
            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess)
            {
                TxnRespWithObj<RespPlCancelEWB> txnRespWithObj = new TxnRespWithObj<RespPlCancelEWB>();
                try
                {
                    RespPlCancelEWB respPlCancelEWB = JsonConvert.DeserializeObject<RespPlCancelEWB>(TxnResp.RespObj);
                    txnRespWithObj.RespObj = respPlCancelEWB;
                    txnRespWithObj.IsSuccess = isSuccess;
                    txnRespWithObj.TxnOutcome = strOutcome;
                }
                catch (Exception ex)
                {
                    txnRespWithObj.TxnOutcome = ex.Message;
                    txnRespWithObj.IsSuccess = false;
                }
                

                return txnRespWithObj;
            }
            else
            {
                TxnRespWithObj<RespPlCancelEWB> txnRespWithObj = new TxnRespWithObj<RespPlCancelEWB>();
                RespPlCancelEWB respPlCancelEWB = new RespPlCancelEWB();
                txnRespWithObj.IsSuccess = false;
                txnRespWithObj.TxnOutcome = strOutcome;
                txnRespWithObj.RespObj = respPlCancelEWB;
                txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                return txnRespWithObj;
            }
        }

        #endregion

        #region VERIFY SIGNED INVOICE
        /// <summary>
        /// Convenience overload: takes the ASP id and password from eInvApiSetting and the GSTIN
        /// from the login details.
        /// </summary>
        public static async Task<TxnRespWithObj<VerifyRespPl>> VerifySignedInvoice(eInvoiceSession eInvSession , RespPlGenIRN respPlGenIRN)
        {
            return await VerifySignedInvoice(eInvSession.eInvApiSetting.AspUserId, eInvSession.eInvApiSetting.AspPassword,eInvSession.eInvApiLoginDetails.GSTIN, respPlGenIRN);
        }

        /// <summary>
        /// Bypasses SharedAPI and session logging. It posts the whole RespPlGenIRN as a JSON body
        /// to GspApiBaseUrl plus "/VerifySignedInvoice", with GSTIN and ASP credentials sent as
        /// headers.
        /// </summary>
        public static async Task<TxnRespWithObj<VerifyRespPl>> VerifySignedInvoice(string aspid, string password, string gstin, RespPlGenIRN respPlOfGenIRN)
        {
            TxnRespWithObj<VerifyRespPl> txnRespWithObj = null;
            bool isSuccess = false;
            RestClient client = new RestClient(eInvoiceSession.GspApiBaseUrl + "/VerifySignedInvoice");
            RestRequest request = new RestRequest(Method.POST);
            request.AddHeader("Gstin", gstin);
            request.AddHeader("aspid", aspid);
            request.AddHeader("password", password);
            request.AddHeader("Content-Type", "application/json; charset=utf-8");
            request.RequestFormat = DataFormat.Json;
            request.AddBody(respPlOfGenIRN);
            try
            {
                
                IRestResponse response = await client.ExecuteTaskAsync(request);
                    VerifyRespPl verifyRespPl = JsonConvert.DeserializeObject<VerifyRespPl>(response.Content);
                    txnRespWithObj = new TxnRespWithObj<VerifyRespPl>();
                    txnRespWithObj.RespObj = verifyRespPl;
                    // Success needs both a successful HTTP status and a non-null parsed body. A
                    // 401 with description "Unauthorized" gives "HTTP Error 401 Unauthorized "
                    // followed by ErrorMessage, which adds nothing when null.
                    txnRespWithObj.IsSuccess = response.IsSuccessful && verifyRespPl != null;
                    txnRespWithObj.TxnOutcome = txnRespWithObj.IsSuccess ? "" : "HTTP Error " + (int)response.StatusCode + " " + response.StatusDescription + " " + response.ErrorMessage;
                
            }
            catch (Exception ex)
            {                
                // When deserialization throws, txnRespWithObj is still null, so a new one is made
                // here. isSuccess is never set true, so this path always reports failure.
                if (txnRespWithObj == null) txnRespWithObj = new TxnRespWithObj<VerifyRespPl>();
                txnRespWithObj.IsSuccess = isSuccess;
                txnRespWithObj.TxnOutcome = ex.Message;
            }
            return txnRespWithObj;
        }

        #endregion

        #region GET IRN DETAILS BY DOC DETAILS
        /// <summary>
        /// Finds an IRN by document type, number and date, passed to GetApiAsync as a dictionary
        /// under fixed keys. Unlike GetEInvDetailsAsync, a parse failure leaves RespObj null
        /// instead of falling back to plain deserialization.
        /// </summary>
        public static async Task<TxnRespWithObj<RespPlGenIRN>> GetIRNDetailsByDocDetailsAsync(eInvoiceSession eInvSession, string DocType , string DocNum, string DocDate , int QrCodeSize = 0)
        {
            bool isSuccess = false;
            string strOutcome = "";
            string APIAction = "IRNByDocDetails";
            Dictionary<string, string> DictionaryItm = new Dictionary<string, string>();
            DictionaryItm.Add("DocType", DocType);
            DictionaryItm.Add("DocNum", DocNum);
            DictionaryItm.Add("DocDate", DocDate);
            string UrlSegment = "/Invoice/irnbydocdetails";
            TxnRespWithObj<string> TxnResp = await SharedAPI.GetApiAsync(eInvSession, UrlSegment, APIAction, DictionaryItm);
            strOutcome = TxnResp.TxnOutcome;
            if (isSuccess = TxnResp.IsSuccess)
            {
                TxnRespWithObj<RespPlGenIRN> txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                try
                {
                    RespPlGenIRN respPlGenIRN = ParseIrnResp(TxnResp.RespObj, QrCodeSize);
                    txnRespWithObj.RespObj = respPlGenIRN;
                    txnRespWithObj.IsSuccess = isSuccess;
                    txnRespWithObj.TxnOutcome = strOutcome;
                }
                catch (Exception ex)
                {
                    txnRespWithObj.TxnOutcome = ex.Message;
                    txnRespWithObj.IsSuccess = false;
                }
                return txnRespWithObj;
            }
            else
            {
                TxnRespWithObj<RespPlGenIRN> txnRespWithObj = new TxnRespWithObj<RespPlGenIRN>();
                RespPlGenIRN respPlGenIRN = new RespPlGenIRN();
                txnRespWithObj.IsSuccess = false;
                txnRespWithObj.TxnOutcome = strOutcome;
                txnRespWithObj.RespObj = respPlGenIRN;
                txnRespWithObj.ErrorDetails = TxnResp.ErrorDetails;
                txnRespWithObj.InfoDetails = TxnResp.InfoDetails;
                return txnRespWithObj;
            }
        }
        #endregion

        #region DynamicB2C QrCODE
        /// <summary>
        /// Runs synchronously, unlike the other calls. It sends a GET with session credentials in
        /// headers and payment and invoice fields in the query, and decodes the returned bytes as
        /// an image. Any exception, whether from the network or from bytes that are not an image,
        /// gives a failed result with its message; both outcomes are logged through the session.
        /// </summary>
        public static TxnRespWithObj<Bitmap> DynamicB2CQrCode(eInvoiceSession eInvSession, string UpiId, string PayeeName, string BankAc, string Ifsc, string InvNo , string InvDt , double InvAmt, int QrCodeSize = 0)
        {
            string ActionUrl = "dynamicqr";
            APITxnLogArgs txnLogArgs;
            TxnRespWithObj<Bitmap> txnRespWithObj = new TxnRespWithObj<Bitmap>();
            try
            {
                RestClient client = new RestClient(eInvoiceSession.GspApiBaseUrl + "/v1.0/" + ActionUrl);
                RestRequest request = new RestRequest(Method.GET);
                request.AddHeader("Gstin", eInvSession.eInvApiLoginDetails.GSTIN);
                request.AddHeader("aspid", eInvSession.eInvApiSetting.AspUserId);
                request.AddHeader("password", eInvSession.eInvApiSetting.AspPassword);
                request.AddHeader("Content-Type", "application/json; charset=utf-8");
                request.RequestFormat = DataFormat.Json;
                request.AddQueryParameter("UpiId", UpiId);
                request.AddQueryParameter("PayeeName", PayeeName);
                request.AddQueryParameter("BankAc", BankAc);
                request.AddQueryParameter("Ifsc", Ifsc);
                request.AddQueryParameter("InvNo", InvNo);
                request.AddQueryParameter("InvDt", InvDt);
                // The invariant culture keeps the decimal point: 1234.5 is sent as "1234.5" even
                // where the current culture would write "1234,5".
                request.AddQueryParameter("InvAmt", InvAmt.ToString(CultureInfo.InvariantCulture));
                // The default size 0 is sent as "0".
                request.AddQueryParameter("QrCodeSize", QrCodeSize.ToString());
                byte[] ImageBytes = client.DownloadData(request);
                using (MemoryStream ImageStream = new MemoryStream(ImageBytes))
                {
                    // A GDI+ Bitmap needs its source stream open for its whole lifetime. Copying
                    // into a new Bitmap before both usings dispose gives an independent image that
                    // the caller owns and must dispose.
                    using (Bitmap StreamImage = new Bitmap(ImageStream))
                        txnRespWithObj.RespObj = new Bitmap(StreamImage);
                }
                txnRespWithObj.IsSuccess = true;
                txnRespWithObj.TxnOutcome = "Success";
                // The success log entry carries no message, code or content; only the action name
                // and the flag are recorded.
                txnLogArgs = APITools.SetAPITxnLogArgs(ActionUrl, true, null, null, null);
            }
            catch (Exception ex)
            {
                txnLogArgs = APITools.SetAPITxnLogArgs(ActionUrl, false, ex.Message, null, null);
                txnRespWithObj.IsSuccess = false;
                txnRespWithObj.TxnOutcome = ex.Message;
            }
            eInvSession.LogAPITxn(txnLogArgs);
            return txnRespWithObj;
        }
        #endregion
    }
}
