/*
 * Supplies fixed lists of allowed code values for invoice fields, each as a settable list
 * property.
 */
using System.Collections.Generic;

namespace BelteRio.API.Tools
{
    /// <summary>
    /// Each instance builds its own fresh lists through the property initializers, so changing one
    /// instance's list leaves other instances unaffected.
    /// </summary>
    class Constants
    {
        public List<string> SupplyTypeLst { get; set; } = new List<string>() { "B2B", "SEZWP", "SEZWOP", "EXPWP", "EXPWOP", "DEXP" };
        /// <summary>
        /// Holds the only two flag values accepted, "Y" and "N".
        /// </summary>
        public List<string> RegRevLst { get; set; } = new List<string>() { "Y", "N" };
        public List<string> TypLst { get; set; } = new List<string>() { "INV", "CRN", "DBN" };
        /// <summary>
        /// The unit codes are listed in alphabetical order.
        /// </summary>
        public List<string> UnitLst { get; set; } = new List<string>() { "BAG", "BAL", "BDL", "BKL", "BOU", "BOX", "BTL", "BUN", "CAN", "CBM", "CCM", "CMS", "CTN", "DOZ", "DRM", "GGK", "GMS", "GRS", "GYD", "KGS", "KLR", "KME", "LTR", "MTR", "MLT", "MTS", "NOS", "OTH", "PAC", "PCS", "PRS", "QTL", "ROL", "SET", "SQF", "SQM", "SQY", "TBS", "TGM", "THD", "TON", "TUB", "UGS", "UNT", "YDS" };
    }
}
