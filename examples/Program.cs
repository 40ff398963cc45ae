/*
 * Example caller of the library: authenticates, generates the IRN of the invoice JSON file named on
 * the command line, prints Irn, AckNo, AckDt and the QR data, and saves the QR image as a PNG.
 * Settings, login details and the portal's public key file are read from the working folder.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using BelteRio.API;
using Newtonsoft.Json;

namespace Example
{
    class ConsoleLoggedSession : eInvoiceSession
    {
        public override void LogAPITxn(APITxnLogArgs e)
        {
            Console.WriteLine("[" + e.ApiAction + "] " + (e.IsSuccess ? "Success" : "Failed " + e.ErrCode) + ": " + e.OutcomeMsg);
        }
    }

    class Program
    {
        static async Task<int> Main(string[] args)
        {
            ConsoleLoggedSession session = new ConsoleLoggedSession();
            eInvoiceSession.GspApiBaseUrl = new Uri(session.eInvApiSetting.AuthUrl).GetLeftPart(UriPartial.Authority) + "/aspapi";

            TxnRespWithObj<eInvoiceSession> authResp = await eInvoiceAPI.GetAuthTokenAsync(session);
            if (!authResp.IsSuccess)
                return 1;

            TxnRespWithObj<RespPlGenIRN> irnResp = await eInvoiceAPI.GenIRNAsync(session, File.ReadAllText(args[0]), 300);
            if (!irnResp.IsSuccess)
            {
                foreach (RespErrDetailsPl err in irnResp.ErrorDetails ?? new System.Collections.Generic.List<RespErrDetailsPl>())
                    Console.WriteLine(err.ErrorCode + " " + err.ErrorMessage);
                return 1;
            }
            RespPlGenIRN irn = irnResp.RespObj;
            Console.WriteLine("Irn:   " + irn.Irn);
            Console.WriteLine("AckNo: " + irn.AckNo);
            Console.WriteLine("AckDt: " + irn.AckDt);
            Console.WriteLine("QR data: " + JsonConvert.SerializeObject(irn.ExtractedSignedQrCode, Formatting.Indented));
            irn.QrCodeImage.Save("IRN_QrCode.png", ImageFormat.Png);
            Console.WriteLine("QR image saved as " + Path.GetFullPath("IRN_QrCode.png"));
            return 0;
        }
    }
}
