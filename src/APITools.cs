/*
 * Reads a RestSharp response and turns it into an APITxnLogArgs outcome. It tells three JSON
 * shapes apart by their fields: a GSP envelope with status_cd, an e-way bill envelope whose error
 * is a base64 string, and a portal envelope with Status. When no error details can be read, it
 * falls back to the HTTP status. For code 1005 on any action but Auth, it first calls
 * eInvoiceAPI.GetAuthTokenAsync to renew the session's token before it reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace BelteRio.API
{
    public static class APITools
    {
        /// <summary>
        /// Every return path in ScanAPIResponse goes through this, so each outcome carries the
        /// action name; ErrCode and ErrInfo default to empty strings, not null.
        /// </summary>
        public static APITxnLogArgs SetAPITxnLogArgs(string ApiAction, bool IsSuccess, string OutcomeMsg, string ErrCode = "", string ErrInfo = "")
        {
            return new APITxnLogArgs { ApiAction = ApiAction, IsSuccess = IsSuccess, OutcomeMsg = OutcomeMsg, ErrCode = ErrCode, ErrInfo = ErrInfo };
        }

        /// <summary>
        /// Turns the response of an API request into APITxnLogArgs. ErrCode contains "GSP" for errors of the GSP,
        /// else it is the first ErrorCode of the portal or of the EwayBill system.
        /// On Invalid Token (1005) a new Auth Token is requested and, when it is received, ErrCode "ARI1005" asks the caller to repeat the request.
        /// </summary>
        public static async Task<APITxnLogArgs> ScanAPIResponse(eInvoiceSession EinvSession, string ApiAction, IRestResponse response)
        {
            // A timeout or transport failure (any status but Completed) returns before the body is
            // parsed; with a null response the null ErrorMessage adds nothing after the prefix.
            if (response == null || response.ResponseStatus != ResponseStatus.Completed)
                return SetAPITxnLogArgs(ApiAction, false, "No response from API. " + response?.ErrorMessage, "NoResponse");
            JObject body = null;
            // Content that is not JSON, such as an HTML error page, leaves body null, so no branch
            // below matches and the HTTP status fallback applies: "<html>…" with 404 gives ErrCode
            // "404".
            try { body = JObject.Parse(response.Content); } catch { }
            List<RespErrDetailsPl> errorDetails = null;
            if (body?["status_cd"] != null) // GSP Error
            {
                RespGSPErr gspErr = body.ToObject<RespGSPErr>();
                return SetAPITxnLogArgs(ApiAction, false, gspErr.error?.message, "GSP" + gspErr.error?.error_cd, response.Content);
            }
            else if (body?["error"]?.Type == JTokenType.String) // EwayBill Error: base64 of EWBRespErrCode
            {
                EWBRespErrPl ewbErr = body.ToObject<EWBRespErrPl>();
                EWBRespErrCode ewbErrCode = JsonConvert.DeserializeObject<EWBRespErrCode>(Encoding.UTF8.GetString(Convert.FromBase64String(ewbErr.error)));
                errorDetails = ewbErrCode.errorCodes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(code => new RespErrDetailsPl { ErrorCode = code.Trim(), ErrorMessage = "EwayBill Error " + code.Trim() }).ToList();
            }
            else if (body?.GetValue("Status", StringComparison.OrdinalIgnoreCase) is JToken status) // Portal response
            {
                if (status.ToObject<int>() == 1)
                    return SetAPITxnLogArgs(ApiAction, true, "Success");
                errorDetails = body["ErrorDetails"]?.ToObject<List<RespErrDetailsPl>>();
            }
            if (errorDetails == null || errorDetails.Count == 0)
                return SetAPITxnLogArgs(ApiAction, false, "HTTP Error " + (int)response.StatusCode + " " + response.StatusDescription, ((int)response.StatusCode).ToString(), response.Content);

            string errCode = errorDetails[0].ErrorCode;
            // The library's own message for a known code wins over the portal's text, so in the
            // tests 2150 gives "Duplicate IRN" while 3028 keeps the portal's "GSTIN unknown".
            string outcome = ErrCodeDict.EinvErrCodes.TryGetValue(errCode ?? "", out string errMsg) ? errMsg : errorDetails[0].ErrorMessage;
            // If the renewal fails, the plain 1005 falls through with its details; on ARI1005 the
            // caller has to send the request again itself.
            if (errCode == "1005" && ApiAction != "Auth" && (await eInvoiceAPI.GetAuthTokenAsync(EinvSession, true)).IsSuccess)
                return SetAPITxnLogArgs(ApiAction, false, outcome + ". Auth Token is renewed, request to be repeated.", "ARI1005");
            APITxnLogArgs txnLogArgs = SetAPITxnLogArgs(ApiAction, false, outcome, errCode, response.Content);
            // ErrorDetails are attached only on this path, giving callers every code and not just
            // the first.
            txnLogArgs.ErrorDetails = errorDetails;
            return txnLogArgs;
        }
    }
}
