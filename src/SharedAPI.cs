/*
 * Sends JSON payloads to the e-invoice portal and returns the decrypted reply as a
 * TxnRespWithObj<string>. The generic overloads serialize an object to indented JSON, can save a
 * copy under EInv_Json, then pass the string to the string overloads. Those first ask the
 * session's StartAPITxn whether to proceed, pick a base URL from the session settings by text
 * found in the URL segment, add the session headers, and AES-encrypt the Base64 of the JSON with
 * the session's Sek. The reply is classified by APITools.ScanAPIResponse, and error ARI1005
 * re-runs the whole call with the same payload. Each return path passes its outcome to the
 * session's LogAPITxn first.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using RestSharp;
using Newtonsoft.Json;

namespace BelteRio.API
{
    public static class SharedAPI
    {
        /// <summary>
        /// With LogJsonFile set, the file name is UserName, the segment with all "/" removed and a
        /// yyyyMMdd_hhmmss timestamp (12-hour clock), joined by "_". For example, user "abc" and
        /// segment "eicore/Invoice" give abc_eicoreInvoice_&lt;timestamp&gt;.json.
        /// </summary>
        public static async Task<TxnRespWithObj<string>> PostAPIAsync<T>(eInvoiceSession EinvSession, string UrlSegments, T PayloadObj, bool LogJsonFile = false)
        {
            string Payload = JsonConvert.SerializeObject(PayloadObj, Formatting.Indented);
            if (LogJsonFile)
            {
                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"EInv_Json"))
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"EInv_Json");
                File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + @"EInv_Json\" + EinvSession.eInvApiLoginDetails.UserName + "_" + UrlSegments.Replace("/", "") + "_" + DateTime.Now.ToString("yyyyMMdd_hhmmss") + ".json", Payload);
            }
            return await PostAPIAsync(EinvSession, UrlSegments, Payload);
        }

        /// <summary>
        /// Works like the generic PostAPIAsync, but the log file name takes UrlSegments unchanged,
        /// and Action travels beside the encrypted data in the request body.
        /// </summary>
        public static async Task<TxnRespWithObj<string>> PostAPIWithActionAsync<T>(eInvoiceSession EinvSession, string UrlSegments, T PayloadObj, string Action, bool LogJsonFile = false)
        {
            string Payload = JsonConvert.SerializeObject(PayloadObj, Formatting.Indented);
            if (LogJsonFile)
            {
                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"EInv_Json"))
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + @"EInv_Json");
                File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + @"EInv_Json\" + EinvSession.eInvApiLoginDetails.UserName + "_" + UrlSegments + "_" + DateTime.Now.ToString("yyyyMMdd_hhmmss") + ".json", Payload);
            }
            return await PostAPIWithActionAsync(EinvSession, UrlSegments, Action, Payload);
        }
        /// <summary>
        /// Returns the decrypted response text in RespObj on success. On failure RespObj is null,
        /// except when StartAPITxn refuses, where it carries ErrInfo from the log args.
        /// </summary>
        public static async Task<TxnRespWithObj<string>> PostAPIAsync(eInvoiceSession EinvSession, string UrlSegments, string JsonPayload)
        {
            bool isSuccess = false;
            string strOutcome = "Errors in Einv API Call.";
            string strUrl = "";
            ReqPl reqPL = new ReqPl();
            RespPl respPL = null;
            string decData = "";

            // StartAPITxn fails when settings, user name, password or ASP credentials are missing,
            // or when the session's CancleApiTxn is set; no request is sent then.
            TxnResp startTxnResp = await EinvSession.StartAPITxn();
            if (!(isSuccess = startTxnResp.IsSuccess))
            {
                APITxnLogArgs startTxnLogArgs = APITools.SetAPITxnLogArgs(UrlSegments, isSuccess, startTxnResp.TxnOutcome);
                EinvSession.LogAPITxn(startTxnLogArgs);
                return new TxnRespWithObj<string>() { IsSuccess = isSuccess, TxnOutcome = startTxnLogArgs.ErrCode + " " + startTxnLogArgs.OutcomeMsg, RespObj = startTxnLogArgs.ErrInfo };
            }

            // The checks are case-sensitive and run in order, so a segment holding "ewaybill" goes
            // to EwbByIRN even if it also holds "ewayapi". For example, "ewayapi/cancel" goes to
            // CancelEwbUrl + "/ewayapi/cancel".
            if (UrlSegments.Contains("ewaybill"))
                strUrl = EinvSession.eInvApiSetting.EwbByIRN + "/" + UrlSegments;
            else if (UrlSegments.Contains("ewayapi"))
                strUrl = EinvSession.eInvApiSetting.CancelEwbUrl + "/" + UrlSegments;
            else
                strUrl = EinvSession.eInvApiSetting.BaseUrl + "/" + UrlSegments;

            RestClient client = new RestClient(strUrl);
            RestRequest request = new RestRequest(Method.POST);
            // AddApiHeaders runs before AddBody because it sets RequestFormat to Json, which
            // decides how the ReqPl body is serialized.
            EinvSession.AddApiHeaders(request);

            // The JSON is turned into UTF-8 bytes, then Base64 text, and that Base64 text, not the
            // raw JSON, is encrypted with the session key Sek.
            string Base64JsonPayload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonPayload));
            reqPL.Data = TPCrypto.AesEncryptBase64(Base64JsonPayload, EinvSession.eInvApiLoginDetails.Sek);

            request.AddBody(reqPL);

            IRestResponse response = await client.ExecuteTaskAsync(request);

            // analyse response 
            // save respose to a log file via events.
            var txnLogArgs = await APITools.ScanAPIResponse(EinvSession, UrlSegments, response);
            // On ARI1005 the reply is logged and the whole call repeats from StartAPITxn. The JSON
            // is encrypted again with whatever Sek the session holds at that moment.
            if ((txnLogArgs.ErrCode?.Equals("ARI1005") ?? false))
            {
                EinvSession.LogAPITxn(txnLogArgs);
                return await PostAPIAsync(EinvSession, UrlSegments, JsonPayload);
            }
            else if (!string.IsNullOrEmpty(txnLogArgs.ErrCode) && txnLogArgs.ErrCode.Contains("GSP"))
            {
                EinvSession.LogAPITxn(txnLogArgs);
                return new TxnRespWithObj<string>()
                {
                    IsSuccess = txnLogArgs.IsSuccess,
                    TxnOutcome = txnLogArgs.OutcomeMsg,
                    ErrorDetails = txnLogArgs?.ErrorDetails,
                    RespObj = null
                };
            }
            else
            {


                // Deserialize is common to both cases Success or Failures, separater response class hance common respPL class used.
                try
                {
                    // If this fails, respPL stays null and only strOutcome changes. A scan marked
                    // successful then fails at decryption and falls into the catch below.
                    respPL = JsonConvert.DeserializeObject<RespPl>(response.Content);
                }
                catch
                {
                    strOutcome = "Error while Deserializing Responce Paylod";
                }

                if ((isSuccess = txnLogArgs.IsSuccess))
                {
                    try
                    {
                        decData = TPCrypto.AesDecryptData(respPL.Data, EinvSession.eInvApiLoginDetails.Sek);
                        strOutcome = "Success.";
                    }
                    catch
                    {
                        strOutcome = "Error while decrypting or decoding data";
                        // isSuccess is cleared inside the call so the failure branch below runs
                        // with these new log args.
                        txnLogArgs = APITools.SetAPITxnLogArgs(UrlSegments, isSuccess = false, strOutcome);
                    }
                }
                if (isSuccess)
                {
                    // The log args are rebuilt so the log shows "Success." instead of the
                    // scanner's message.
                    txnLogArgs = APITools.SetAPITxnLogArgs(UrlSegments, isSuccess, strOutcome);
                    EinvSession.LogAPITxn(txnLogArgs);
                    return new TxnRespWithObj<string>()
                    {
                        IsSuccess = isSuccess,
                        TxnOutcome = strOutcome,
                        ErrorDetails = respPL?.ErrorDetails,
                        InfoDetails = respPL?.InfoDtls,
                        RespObj = decData
                    };
                }
                else
                {
                    EinvSession.LogAPITxn(txnLogArgs);
                    // TxnOutcome comes from the log args, so a deserialization message in
                    // strOutcome is lost here unless decryption replaced the log args.
                    return new TxnRespWithObj<string>()
                    {
                        IsSuccess = isSuccess,
                        TxnOutcome = txnLogArgs.OutcomeMsg,
                        ErrorDetails = respPL?.ErrorDetails,
                        InfoDetails = respPL?.InfoDtls,
                        RespObj = null
                    };
                }
            }

        }

        /// <summary>
        /// Unlike the POST methods, the base URL and UrlSegments are joined with no "/", so the
        /// segment must supply its own leading slash. "Master" selects AuthUrl and "EwayBill"
        /// (capital letters) selects EwbByIRN.
        /// </summary>
        public static async Task<TxnRespWithObj<string>> GetApiAsync(eInvoiceSession EinvSession, string UrlSegments, string ApiAction, Dictionary<string, string> dictionary = null)
        {
            string strUrl = "";
            bool isSuccess = false;
            string strOutcome = "";
            string decData = "";
            APITxnLogArgs txnLogArgs;
            TxnResp startTxnResp = await EinvSession.StartAPITxn();
            if (!(isSuccess = startTxnResp.IsSuccess))
            {
                strOutcome = startTxnResp.TxnOutcome;
                txnLogArgs = APITools.SetAPITxnLogArgs(ApiAction, isSuccess, strOutcome);
            }
            else
            {
                if (UrlSegments.Contains("Master"))
                    strUrl = EinvSession.eInvApiSetting.AuthUrl + UrlSegments;
                else if (UrlSegments.Contains("EwayBill"))
                    strUrl = EinvSession.eInvApiSetting.EwbByIRN + UrlSegments;
                else
                    strUrl = EinvSession.eInvApiSetting.BaseUrl + UrlSegments;

                RestClient client = new RestClient(strUrl);
                RestRequest request = new RestRequest(Method.GET);
                EinvSession.AddApiHeaders(request);
                if (dictionary?.Count > 0)
                {
                    foreach (KeyValuePair<string, string> queryParam in dictionary)
                    {
                        // Values are added to the query string without URL encoding, so callers
                        // must pass values that are already URL-safe.
                        request.AddParameter(queryParam.Key, queryParam.Value, ParameterType.QueryStringWithoutEncode);
                    }
                }
                var response = await client.ExecuteTaskAsync(request);

                txnLogArgs = await APITools.ScanAPIResponse(EinvSession, ApiAction, response);
                // Retries with the same segment, action and query values after logging the ARI1005
                // reply.
                if ((txnLogArgs.ErrCode?.Equals("ARI1005") ?? false))
                {
                    EinvSession.LogAPITxn(txnLogArgs);
                    return await GetApiAsync(EinvSession, UrlSegments, ApiAction, dictionary);
                }

                // When the scan reports failure, txnLogArgs from ScanAPIResponse is logged and
                // returned unchanged.
                if ((isSuccess = txnLogArgs.IsSuccess))
                {
                    try
                    {
                        RespPl respPl = JsonConvert.DeserializeObject<RespPl>(response.Content);
                        decData = TPCrypto.AesDecryptData(respPl.Data, EinvSession.eInvApiLoginDetails.Sek);
                        strOutcome = "Request is Successful";
                    }
                    catch (Exception ex)
                    {
                        isSuccess = false;
                        // The full exception text, stack trace included, becomes the outcome
                        // message.
                        strOutcome = ex.ToString();
                    }
                    txnLogArgs = APITools.SetAPITxnLogArgs(ApiAction, isSuccess, strOutcome);
                }
            }
            EinvSession.LogAPITxn(txnLogArgs);
            // RespObj is an empty string rather than null whenever the call fails. TxnOutcome is
            // ErrCode and message joined by a space, so a null ErrCode leaves a leading space.
            return new TxnRespWithObj<string>() { IsSuccess = isSuccess, TxnOutcome = txnLogArgs.ErrCode + " " + txnLogArgs.OutcomeMsg, RespObj = decData };
        }

        /// <summary>
        /// Same flow as the string PostAPIAsync, with three differences. The body is a
        /// ReqPlWithAction with lowercase data and action fields. There is no "GSP" early return. A
        /// successful result carries no ErrorDetails or InfoDetails.
        /// </summary>
        public static async Task<TxnRespWithObj<string>> PostAPIWithActionAsync(eInvoiceSession EinvSession, string UrlSegments, string Action, string JsonPayload)
        {
            bool isSuccess = false;
            string strOutcome = "Errors in Einv API Call.";
            string strUrl = "";
            ReqPlWithAction reqPL = new ReqPlWithAction();
            string decData = "";

            TxnResp startTxnResp = await EinvSession.StartAPITxn();
            if (!(isSuccess = startTxnResp.IsSuccess))
            {
                APITxnLogArgs startTxnLogArgs = APITools.SetAPITxnLogArgs(UrlSegments, isSuccess, startTxnResp.TxnOutcome);
                EinvSession.LogAPITxn(startTxnLogArgs);
                return new TxnRespWithObj<string>() { IsSuccess = isSuccess, TxnOutcome = startTxnLogArgs.ErrCode + " " + startTxnLogArgs.OutcomeMsg, RespObj = startTxnLogArgs.ErrInfo };
            }

            if (UrlSegments.Contains("ewaybill"))
                strUrl = EinvSession.eInvApiSetting.EwbByIRN + "/" + UrlSegments;
            else if (UrlSegments.Contains("ewayapi"))
                strUrl = EinvSession.eInvApiSetting.CancelEwbUrl + "/" + UrlSegments;
            else
                strUrl = EinvSession.eInvApiSetting.BaseUrl + "/" + UrlSegments;

            RestClient client = new RestClient(strUrl);
            RestRequest request = new RestRequest(Method.POST);
            EinvSession.AddApiHeaders(request);

            string Base64JsonPayload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonPayload));
            // The action name is sent in plain text; only the payload is encrypted.
            reqPL.action = Action;
            reqPL.data = TPCrypto.AesEncryptBase64(Base64JsonPayload, EinvSession.eInvApiLoginDetails.Sek);

            request.AddBody(reqPL);

            IRestResponse response = await client.ExecuteTaskAsync(request);

            // analyse response 
            // save respose to a log file via events.
            var txnLogArgs = await APITools.ScanAPIResponse(EinvSession, UrlSegments, response);
            if ((txnLogArgs.ErrCode?.Equals("ARI1005") ?? false))
            {
                EinvSession.LogAPITxn(txnLogArgs);
                return await PostAPIWithActionAsync(EinvSession, UrlSegments, Action, JsonPayload);
            }

            // Deserialization runs even when the scan reported failure, so portal error and info
            // details can be returned below.
            RespPl respPL = null;
            try
            {
                respPL = JsonConvert.DeserializeObject<RespPl>(response.Content);
            }
            catch
            {
                strOutcome = "Error while Deserializing Responce Paylod";
            }
            if ((isSuccess = txnLogArgs.IsSuccess))
            {
                try
                {
                    decData = TPCrypto.AesDecryptData(respPL.Data, EinvSession.eInvApiLoginDetails.Sek);
                    strOutcome = "Success.";
                }
                catch
                {
                    strOutcome = "Error while decrypting or decoding data";
                    txnLogArgs = APITools.SetAPITxnLogArgs(UrlSegments, isSuccess = false, strOutcome);
                }
            }
            if (isSuccess)
            {
                txnLogArgs = APITools.SetAPITxnLogArgs(UrlSegments, isSuccess, strOutcome);
                EinvSession.LogAPITxn(txnLogArgs);
                return new TxnRespWithObj<string>() { IsSuccess = isSuccess, TxnOutcome = strOutcome, RespObj = decData };
            }
            else
            {
                EinvSession.LogAPITxn(txnLogArgs);
                return new TxnRespWithObj<string>()
                {
                    IsSuccess = isSuccess,
                    TxnOutcome = txnLogArgs.OutcomeMsg,
                    ErrorDetails = respPL?.ErrorDetails,
                    InfoDetails = respPL?.InfoDtls,
                    RespObj = null
                };
            }

        }

    }
}
