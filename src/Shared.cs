/*
 * Derives financial-year labels of the form "YYYY-YYYY" and their start and end dates, with years
 * running from April to March. It also reads and writes two JSON files: one holding a single
 * settings object, and one holding login details kept as a list with one entry per IRP number.
 * Saving merges the given entry into whatever the file already holds, so entries for other IRP
 * values survive. Loading picks the entry for the requested IRP, or builds one from the file's
 * contents when no list entry matches.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace BelteRio.API
{
    public static class Shared
    {
        public static string GetCurrFY()
        {
            // Months 1 to 3 still belong to the year that began the previous April, so in month 2
            // of year Y the label is "(Y-1)-Y", while in month 4 it becomes "Y-(Y+1)".
            if (DateTime.Today.Month < 4)
                return (DateTime.Today.Year - 1) + "-" + DateTime.Today.Year;
            else
                return DateTime.Today.Year + "-" + (DateTime.Today.Year + 1);
        }

        /// <summary>
        /// Takes characters 0 to 3 as the starting year and gives 1 April of that year. A label
        /// shorter than four characters makes Substring throw, and non-digit characters make
        /// ParseExact throw.
        /// </summary>
        public static DateTime FYStartDate(string strFY) => DateTime.ParseExact("01/04/" + strFY.Substring(0, 4), "dd/MM/yyyy", null);
        /// <summary>
        /// Takes characters 5 to 8, skipping the hyphen at index 4, as the ending year and gives 31
        /// March of that year. This needs the full nine-character label, or Substring throws.
        /// </summary>
        public static DateTime FYEndDate(string strFY) => DateTime.ParseExact("31/03/" + strFY.Substring(5, 4), "dd/MM/yyyy", null);

        #region API Settings
        public static eInvoiceAPISetting LoadAPISetting(string FileName = "E_InvoiceApiSetting.json")
        {
            // A missing file yields a default settings object instead of an error. A file that
            // exists but is not valid JSON lets the deserializer's exception reach the caller.
            if (File.Exists(FileName))
                return JsonConvert.DeserializeObject<eInvoiceAPISetting>(File.ReadAllText(FileName));
            else
                return new eInvoiceAPISetting();
        }

        /// <summary>
        /// The login details file is expected to hold a list with one entry per IRP number, and
        /// SelIrp selects which entry is returned. A missing file gives an empty object already
        /// tagged with SelIrp.
        /// </summary>
        public static eInvoiceAPILoginDetails LoadAPILoginDetails(int SelIrp = 1, string FileName = "E_InvoiceApiLoginDetails.json")
        {
            if (File.Exists(FileName))
            {
                try
                {
                    // When the file holds a single object rather than an array, this call throws,
                    // and control moves to the catch block below.
                    var LoginDetailsList = JsonConvert.DeserializeObject<List<eInvoiceAPILoginDetails>>(File.ReadAllText(FileName)); // Load eInvoice Login Details
                    // Any and Find use the same predicate, so Find returns the first entry whose
                    // IRP equals SelIrp.
                    if (LoginDetailsList.Any(x => x.IRP == SelIrp))
                        return LoginDetailsList.Find(x => x.IRP == SelIrp); // Find eInvoice Login Details of Selected IRP 
                    else // Else: Create Template for Selected IRP
                    {
                        var tmpLoginDetails = LoginDetailsList.FirstOrDefault() ?? new eInvoiceAPILoginDetails();
                        tmpLoginDetails.IRP = SelIrp;
                        return tmpLoginDetails;
                    }
                }
                catch
                {
                    // Treats the whole file as one login object and re-tags it with SelIrp, so the
                    // caller always gets back an object whose IRP matches the one it asked for.
                    var tmpLoginDetails = JsonConvert.DeserializeObject<eInvoiceAPILoginDetails>(File.ReadAllText(FileName));
                    tmpLoginDetails.IRP = SelIrp;
                    return tmpLoginDetails;
                }
            }
            else
                return new eInvoiceAPILoginDetails() { IRP = SelIrp };
        }

        public static void SaveAPISetting(eInvoiceAPISetting ApiSetting, string FileName = "E_InvoiceApiSetting.json")
        {
            // Replaces the whole file with the indented JSON of the given object, creating the
            // file if it is missing.
            File.WriteAllText(FileName, JsonConvert.SerializeObject(ApiSetting, Formatting.Indented));
        }

        /// <summary>
        /// Merges one IRP's details into the stored list and rewrites the file. The entry is
        /// matched on its IRP number, so each IRP keeps at most one entry.
        /// </summary>
        public static void SaveAPILoginDetails(eInvoiceAPILoginDetails ApiLoginDetails, string FileName = "E_InvoiceApiLoginDetails.json")
        {
            List<eInvoiceAPILoginDetails> LoginDetailsList = null;
            try
            {
                // A missing file or a file holding a single object makes this throw; the empty
                // catch leaves the list null so the fallback below runs.
                LoginDetailsList = JsonConvert.DeserializeObject<List<eInvoiceAPILoginDetails>>(File.ReadAllText(FileName));
            }
            catch { }
            if (LoginDetailsList == null)
            {
                LoginDetailsList = new List<eInvoiceAPILoginDetails>();
                // A file that holds one object is turned into two entries, tagged IRP 1 and IRP 2.
                // The file is deserialized twice so that the two entries are separate instances,
                // and setting IRP on one leaves the other unchanged.
                if (File.Exists(FileName))
                {
                    var IRP1 = JsonConvert.DeserializeObject<eInvoiceAPILoginDetails>(File.ReadAllText(FileName));
                    var IRP2 = JsonConvert.DeserializeObject<eInvoiceAPILoginDetails>(File.ReadAllText(FileName));
                    IRP1.IRP = 1;
                    LoginDetailsList.Add(IRP1);
                    IRP2.IRP = 2;
                    LoginDetailsList.Add(IRP2);
                }
            }
            // An entry for a new IRP is appended; an entry for an existing IRP replaces it in
            // place, so the list order is kept. For example, saving IRP 2 into a list of IRP 1 and
            // IRP 2 overwrites index 1.
            if (!LoginDetailsList.Any(x => x.IRP == ApiLoginDetails.IRP))
                LoginDetailsList.Add(ApiLoginDetails);
            else
            {
                var idx = LoginDetailsList.FindIndex(s => s.IRP == ApiLoginDetails.IRP);
                if (idx != -1)
                    LoginDetailsList[idx] = ApiLoginDetails;
            }
            // Always writes the full list as an array, so after any save the file is in the list
            // form that the loaders try first.
            File.WriteAllText(FileName, JsonConvert.SerializeObject(LoginDetailsList, Formatting.Indented));
        }
        #endregion API Settings
    }
}
