using System;
using System.Collections.Generic;

namespace BelteRio.API
{
    public class eInvoiceAPISetting
    {
        public string GSPName { get; set; }
        public string AspUserId { get; set; }
        public string AspPassword { get; set; }
        public string client_id { get; set; }
        public string client_secret { get; set; }
        public string AuthUrl { get; set; }
        public string BaseUrl { get; set; }
        public string EwbByIRN { get; set; }
        public string CancelEwbUrl { get; set; }
    }

    public class eInvoiceAPILoginDetails
    {
        public int IRPUrl { get; set; }
        public int IRP { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string GSTIN { get; set; }
        public string AppKey { get; set; }
        public string AuthToken { get; set; }
        public string Sek { get; set; }
        public DateTime? E_InvoiceTokenExp { get; set; }
    }

    public class RespPlGenEwbByIRN
    {
        public long EwbNo { get; set; }
        public string EwbDt { get; set; }
        public string EwbValidTill { get; set; }
    }

    /// <summary>
    /// Authentication Response paylaod
    /// </summary>
    public class RespAuthPl
    {
        public int Status { get; set; }
        public AuthSuccessRespPl Data { get; set; }
        public List<RespErrDetailsPl> ErrorDetails { get; set; }
        public List<RespInfoDtlsPl> InfoDtls { get; set; }
    }

    /// <summary>
    /// This class is used for Deserializing Einvoice returns excluding EwayBill by IRN which as only limited databasa and no ErrorDetails. both are sent for EwayBill bu IRN
    /// </summary>
    public class RespPl
    {
        public int Status { get; set; }
        public string Data { get; set; }
        public List<RespErrDetailsPl> ErrorDetails { get; set; }
        public List<RespInfoDtlsPl> InfoDtls { get; set; }
    }

    /// <summary>
    /// Class to extracat status and errorCode from EwayBill By IRN error response
    /// </summary>
    public class EWBRespErrPl
    {
        public string status { get; set; }
        public string error { get; set; }
        public string info { get; set; }
    }
    /// <summary>
    /// class to extract ErrorCode from Errorinfo property of EwayBill By IRN error response
    /// </summary>
    public class EWBRespErrCode
    {
        public string errorCodes { get; set; }
    }

    /// <summary>
    /// Rersponse payload to be used to send to application caller to take actions for Success / Failures based upon status
    /// </summary>
    public class RespPlWithAction
    {
        public int status { get; set; }
        public string data { get; set; }
        public string alert { get; set; }
    }


    public class RespErrDetailsPl
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class RespInfoDtlsPl
    {
        public string InfCd { get; set; }
        public object Desc { get; set; }
    }

    public class InfoDuplicateIRN
    {
        public string InfCd { get; set; }
        public DuplicateIRNDesc Desc { get; set; }

        public class DuplicateIRNDesc
        {
            public long AckNo { get; set; }
            public string AckDt { get; set; }
            public string Irn { get; set; }
        }
    }

    public class DupIrnPl
    {
        public long AckNo { get; set; }
        public string AckDt { get; set; }
        public string Irn { get; set; }
    }

    public class EwbErrPl
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class RespInfoPl
    {
        public string InfCd { get; set; }
        public string Desc { get; set; }
    }

    /// <summary>
    /// Request payload carrying encrypted Data
    /// </summary>
    public class ReqPl
    {
        public string Data { get; set; }
    }

    public class ReqPlWithAction
    {
        public string data { get; set; }
        public string action { get; set; }
    }

    public class ExtractedRespGenIRN
    {
        public string data { get; set; }
        public string iss { get; set; }
    }

    /// <summary>
    /// Rwponse class for Cancel IRN Api
    /// </summary>
    public class RespPlCancelIRN
    {
        public string Irn { get; set; }
        public string CancelDate { get; set; }
    }

    /// <summary>
    /// To handle and extract GSP Error Response.
    /// </summary>
    public class RespGSPErr
    {
        public string status_cd { get; set; }
        public GSPErr error { get; set; }
        public class GSPErr
        {
            public string error_cd { get; set; }
            public string message { get; set; }
        }
    }
}
