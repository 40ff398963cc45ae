using System;
using System.Collections.Generic;
using System.Drawing;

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

    /// <summary>
    /// Authentication Request payload, sent RSA encrypted with the portal's public key
    /// </summary>
    public class AuthReqPl
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string AppKey { get; set; }
        public bool ForceRefreshAccessToken { get; set; }
    }

    /// <summary>
    /// Data of a successful Authentication Response. Sek is encrypted with the AppKey of the request
    /// </summary>
    public class AuthSuccessRespPl
    {
        public string ClientId { get; set; }
        public string UserName { get; set; }
        public string AuthToken { get; set; }
        public string Sek { get; set; }
        public string TokenExpiry { get; set; }
    }

    /// <summary>
    /// Request payload of Generate IRN: the invoice with the portal's field names
    /// </summary>
    public class ReqPlGenIRN
    {
        public string Version { get; set; } = "1.1";
        public TranDtlsPl TranDtls { get; set; }
        public DocDtlsPl DocDtls { get; set; }
        public PartyDtlsPl SellerDtls { get; set; }
        public PartyDtlsPl BuyerDtls { get; set; }
        public List<ItemPl> ItemList { get; set; }
        public ValDtlsPl ValDtls { get; set; }

        public class TranDtlsPl
        {
            public string TaxSch { get; set; } = "GST";
            /// <summary>
            /// One of Constants.SupplyTypeLst
            /// </summary>
            public string SupTyp { get; set; }
            /// <summary>
            /// One of Constants.RegRevLst
            /// </summary>
            public string RegRev { get; set; }
            public string EcmGstin { get; set; }
            public string IgstOnIntra { get; set; }
        }

        public class DocDtlsPl
        {
            /// <summary>
            /// One of Constants.TypLst
            /// </summary>
            public string Typ { get; set; }
            public string No { get; set; }
            /// <summary>
            /// dd/MM/yyyy
            /// </summary>
            public string Dt { get; set; }
        }

        public class PartyDtlsPl
        {
            public string Gstin { get; set; }
            public string LglNm { get; set; }
            public string TrdNm { get; set; }
            /// <summary>
            /// Place of supply, buyer only
            /// </summary>
            public string Pos { get; set; }
            public string Addr1 { get; set; }
            public string Addr2 { get; set; }
            public string Loc { get; set; }
            public int Pin { get; set; }
            public string Stcd { get; set; }
            public string Ph { get; set; }
            public string Em { get; set; }
        }

        public class ItemPl
        {
            public string SlNo { get; set; }
            public string PrdDesc { get; set; }
            public string IsServc { get; set; }
            public string HsnCd { get; set; }
            public double Qty { get; set; }
            /// <summary>
            /// One of Constants.UnitLst
            /// </summary>
            public string Unit { get; set; }
            public double UnitPrice { get; set; }
            public double TotAmt { get; set; }
            public double Discount { get; set; }
            public double AssAmt { get; set; }
            public double GstRt { get; set; }
            public double IgstAmt { get; set; }
            public double CgstAmt { get; set; }
            public double SgstAmt { get; set; }
            public double CesAmt { get; set; }
            public double OthChrg { get; set; }
            public double TotItemVal { get; set; }
        }

        public class ValDtlsPl
        {
            public double AssVal { get; set; }
            public double CgstVal { get; set; }
            public double SgstVal { get; set; }
            public double IgstVal { get; set; }
            public double CesVal { get; set; }
            public double Discount { get; set; }
            public double OthChrg { get; set; }
            public double RndOffAmt { get; set; }
            public double TotInvVal { get; set; }
        }
    }

    /// <summary>
    /// Response payload of Generate IRN, Get IRN and Get IRN by Doc Details. The last four members are set by eInvoiceAPI.ParseIrnResp
    /// </summary>
    public class RespPlGenIRN
    {
        public long AckNo { get; set; }
        public string AckDt { get; set; }
        public string Irn { get; set; }
        public string SignedInvoice { get; set; }
        public string SignedQRCode { get; set; }
        public string Status { get; set; }
        public long? EwbNo { get; set; }
        public string EwbDt { get; set; }
        public string EwbValidTill { get; set; }
        public RespGenIRNInvData ExtractedSignedInvoiceData { get; set; }
        public RespGenIRNQrCodeData ExtractedSignedQrCode { get; set; }
        public string JwtIssuer { get; set; }
        public Bitmap QrCodeImage { get; set; }
    }

    /// <summary>
    /// data of the SignedInvoice: the invoice as registered with its Irn, AckNo and AckDt
    /// </summary>
    public class RespGenIRNInvData : ReqPlGenIRN
    {
        public long AckNo { get; set; }
        public string AckDt { get; set; }
        public string Irn { get; set; }
    }

    /// <summary>
    /// data of the SignedQRCode
    /// </summary>
    public class RespGenIRNQrCodeData
    {
        public string SellerGstin { get; set; }
        public string BuyerGstin { get; set; }
        public string DocNo { get; set; }
        public string DocTyp { get; set; }
        public string DocDt { get; set; }
        public double TotInvVal { get; set; }
        public int ItemCnt { get; set; }
        public string MainHsnCode { get; set; }
        public string Irn { get; set; }
        public string IrnDt { get; set; }
    }

    public class ReqPlCancelIRN
    {
        public string Irn { get; set; }
        public string CnlRsn { get; set; }
        public string CnlRem { get; set; }
    }

    public class RespPlGetGSTIN
    {
        public string Gstin { get; set; }
        public string TradeName { get; set; }
        public string LegalName { get; set; }
        public string AddrBnm { get; set; }
        public string AddrBno { get; set; }
        public string AddrFlno { get; set; }
        public string AddrSt { get; set; }
        public string AddrLoc { get; set; }
        public int StateCode { get; set; }
        public int AddrPncd { get; set; }
        public string TxpType { get; set; }
        public string Status { get; set; }
        public string BlkStatus { get; set; }
        public string DtReg { get; set; }
        public string DtDReg { get; set; }
    }

    public class ReqPlGenEwbByIRN
    {
        public string Irn { get; set; }
        public int Distance { get; set; }
        public string TransMode { get; set; }
        public string TransId { get; set; }
        public string TransName { get; set; }
        public string TransDocDt { get; set; }
        public string TransDocNo { get; set; }
        public string VehNo { get; set; }
        public string VehType { get; set; }
    }

    public class RespGetEWBByIRN
    {
        public long EwbNo { get; set; }
        public string EwbDt { get; set; }
        public string EwbValidTill { get; set; }
        public string Status { get; set; }
    }

    public class ReqPlCancelEWB
    {
        public long ewbNo { get; set; }
        public int cancelRsnCode { get; set; }
        public string cancelRmrk { get; set; }
    }

    public class RespPlCancelEWB
    {
        public string ewayBillNo { get; set; }
        public string cancelDate { get; set; }
    }

    /// <summary>
    /// Response of VerifySignedInvoice: whether the signature of the SignedInvoice holds
    /// </summary>
    public class VerifyRespPl
    {
        public bool IsVerified { get; set; }
        public string Message { get; set; }
    }
}
