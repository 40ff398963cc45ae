using System;
using System.Threading.Tasks;
using System.Reflection;
using RestSharp;
using System.Linq;

namespace BelteRio.API
{
    public class eInvoiceSession
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="eInvoiceSession"/> class.
        /// Constructor for eInvoiceSession. By default, all Settings and Login Details are loaded from Config Files.
        /// These Settings can be changed thru properties.
        /// To control the loading of Settings and Login Details, pass boolean values LoadAPISettingsFromConfigFile and 
        /// LoadAPILoginDetailsFromConfigFile as false and set Properties freshly 
        /// </summary>
        /// <param name="LoadAPISettingsFromConfigFile">default value true. pass false to stop Auto Loading settings from config file</param>
        /// <param name="LoadAPILoginDetailsFromConfigFile">default value true. pass false to stop Auto Loading login details from config file</param>
        /// <param name="SelIrp">selected IRP used to load Login Details</param>
        public eInvoiceSession(bool LoadAPISettingsFromConfigFile = true, bool LoadAPILoginDetailsFromConfigFile = true, int SelIrp = 1)
        {
            this.LoadAPISettingsFromConfigFile = LoadAPISettingsFromConfigFile;
            this.LoadAPILoginDetailsFromConfigFile = LoadAPILoginDetailsFromConfigFile;
            if (LoadAPISettingsFromConfigFile)
                eInvApiSetting = Shared.LoadAPISetting("E_InvoiceApiSetting.json");
            if (LoadAPILoginDetailsFromConfigFile)
                eInvApiLoginDetails = Shared.LoadAPILoginDetails(SelIrp, "E_InvoiceApiLoginDetails.json");
            SelIRP = SelIrp;
        }

        public bool IsProduction { get; set; }
        /// <summary>
        /// gets and sets selected value of IRP. Assign to select IRP for Authentication, Updating IRN and EwayBillGeneration
        /// </summary>
        public int SelIRP
        {
            get
            {
                return _selIrp;
            }
            set
            {
                _selIrp = value;
                // reload APILogin ONLY if it is initiated to load from a config file
                if (LoadAPILoginDetailsFromConfigFile)
                    eInvApiLoginDetails = Shared.LoadAPILoginDetails(_selIrp, "E_InvoiceApiLoginDetails.json");
                SelIrpChanged?.Invoke(this, new SelIrpChangedEventArg { SelIrp = _selIrp });
            }
        }

        /// <summary>
        /// gets and sets API Settings - AspId, AspPassword, AuthorizationUrl, BaseUrl and EwayBillByIRNUrl
        /// these can also be loaded from a config file
        /// </summary>
        public eInvoiceAPISetting eInvApiSetting { get; set; }
        /// <summary>
        /// Gets and sets eInvoice API Login Details
        /// </summary>
        public eInvoiceAPILoginDetails eInvApiLoginDetails { get; set; }


        /// <summary>
        /// when Cancel is required, eg. User want to cancel one of APITxns (start is cancelled), then set this boolean to true and provide cancellation message
        /// </summary>
        public bool CancleApiTxn { get; set; }
        /// <summary>
        /// Cancel message to be provided when user choose to cancel API start event.
        /// </summary>
        public string CancelApiMsg { get; set; }


        /// <summary>
        /// true when this session loads API Settings from a config file.
        /// </summary>
        public bool LoadAPISettingsFromConfigFile { get; set; }
        /// <summary>
        /// true when this session loads API Login Details from a config file.
        /// </summary>
        public bool LoadAPILoginDetailsFromConfigFile { get; set; }


        // Evantargs and Handlers
        public event EventHandler StartingApiTxn;
        /// <summary>
        /// API users can add subscribers like Loggers to this event, to receive notification and log starting of AuthToken refresh
        /// </summary>
        public event EventHandler StartingRefreshAuthToken;
        /// <summary>
        /// API users can add subscribers like Loggers to this event, to receive notification and log after completion of AuthToken refresh
        /// </summary>
        public event EventHandler<AuthTokenEventArg> RefreshAuthTokenCompleted;
        /// <summary>
        /// eInvoice API user can add subscribers like Loggers to this event, to receive notification and log when SelIRP Changes
        /// </summary>
        public event EventHandler<SelIrpChangedEventArg> SelIrpChanged;


        private int _selIrp;

        public async Task<TxnResp> StartAPITxn(bool CallFromAuthAPI = false)
        {

            StartingApiTxn?.Invoke(this, null);
            if (CallFromAuthAPI)
                StartingRefreshAuthToken?.Invoke(this, null);
            TxnResp startResp = new TxnResp();
            startResp.IsSuccess = true;

            if (eInvApiSetting == null || eInvApiLoginDetails == null || String.IsNullOrEmpty(eInvApiLoginDetails.UserName)
            || String.IsNullOrEmpty(eInvApiLoginDetails.Password) || String.IsNullOrEmpty(eInvApiSetting.AspUserId)
            || String.IsNullOrEmpty(eInvApiSetting.AspPassword))
            {
                startResp.IsSuccess = false;
                startResp.TxnOutcome = "Start Transaction Failed. Please Check E-InvoiceAPISession Settings and E-InvoiceAPI Login Details.";
                return startResp;
            }

            if (CancleApiTxn)
            {
                startResp.IsSuccess = false;
                startResp.TxnOutcome = "Cancelled: " + CancelApiMsg;
                return startResp;
            }

            return startResp;
        }

        internal void AuthTokenRefreshed(int IRP)
        {
            RefreshAuthTokenCompleted?.Invoke(this, new AuthTokenEventArg { SelIrp = IRP });
        }

        public static string GspApiBaseUrl = "https://einvapi.gsp-provider.example/aspapi";

        public virtual void AddApiHeaders(RestRequest request, bool IsAuthApi = false)
        {

            if (!String.IsNullOrEmpty(eInvApiSetting.client_id) && !String.IsNullOrEmpty(eInvApiSetting.client_secret))
            {
                request.AddHeader("client_id", eInvApiSetting.client_id);
                request.AddHeader("client_secret", eInvApiSetting.client_secret);
            }
            request.AddHeader("irp", "NIC" + eInvApiLoginDetails.IRP.ToString());
            request.AddHeader("Gstin", eInvApiLoginDetails.GSTIN);

            request.AddHeader("user_name", eInvApiLoginDetails.UserName);
            if (!IsAuthApi)
                request.AddHeader("AuthToken", eInvApiLoginDetails.AuthToken);
            if (request.Parameters.FirstOrDefault(x => x.Name == "appver") == null)
                request.AddHeader("appver", "TPe.N" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            request.AddHeader("aspid", eInvApiSetting.AspUserId);
            request.AddHeader("password", eInvApiSetting.AspPassword);
            request.AddHeader("irpurl", eInvApiLoginDetails.IRPUrl.ToString());
            request.AddHeader("Content-Type", "application/json; charset=utf-8");
            request.RequestFormat = DataFormat.Json;
        }

        public virtual void LogAPITxn(APITxnLogArgs e)
        {
        }
    }
}
