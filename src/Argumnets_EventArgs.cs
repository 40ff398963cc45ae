using System;
using System.Collections.Generic;


namespace BelteRio.API
{
    /// <summary>
    /// Eentargs for return from PostAPIAsync functiuon
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class TxnRespWithObj<T> : EventArgs
    {
        public bool IsSuccess { get; set; }
        public string TxnOutcome { get; set; }
        public List<RespErrDetailsPl> ErrorDetails { get; set; }
        public List<RespInfoDtlsPl> InfoDetails { get; set; }
        public T RespObj { get; set; }
    }

    /// <summary>
    /// Eventargs for return from start of API Txn
    /// </summary>
    public class TxnResp : EventArgs
    {
        public bool IsSuccess { get; set; }
        public string TxnOutcome { get; set; }
    }

    /// <summary>
    /// Raised when SelIRP is changed in eInvoiceSession class
    /// </summary>
    public class SelIrpChangedEventArg : EventArgs
    {
        public int SelIrp { get; set; }
    }

    public class AuthTokenEventArg : EventArgs
    {
        public int SelIrp { get; set; }
    }

    /// <summary>
    /// Eventargs handed to eInvoiceSession.LogAPITxn with the outcome of each API Txn
    /// </summary>
    public class APITxnLogArgs : EventArgs
    {
        public string ApiAction { get; set; }
        public bool IsSuccess { get; set; }
        public string ErrCode { get; set; }
        public string OutcomeMsg { get; set; }
        public string ErrInfo { get; set; }
        public List<RespErrDetailsPl> ErrorDetails { get; set; }
    }
}
