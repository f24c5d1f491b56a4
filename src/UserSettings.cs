using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BridaZo.Browser.Extension
{
    /// <summary>
    /// Settings file, holds most data configured by the user including the list of allowed sites 
    /// </summary>
    public class UserSettings
    {
        public DateTime? UpdateCheckedOn { get; set; }  = null;
        public DateTime? UpdateInstalledOn { get; set; } = null;

        /// <summary>
        /// Websites will be checked for BridaZo Extension Support
        /// </summary>
        public List<AllowedSitesItem> AllowedSites { get; set; }
        /// <summary>
        /// Websites with License to User BridaZo API listed here.
        /// Website,LicToken, Policies will be fetched when BridaZo is used in webpages 
        /// for the first time or after expiry of Storage window
        /// </summary>

        public List<LicensedSitesLicSrvResp> LicensedSites { get; set; }

    }

    public class AllowedSitesItem
    {
        
        public string Origin { get; set; }
      

    }

    /// <summary>
    /// These are the paywall sites managed by the license server
    /// </summary>
    public class LicensedSitesLicSrvResp
    {
        public string Website { get; set; }
        public string LicJwtToken { get; set; }
   
    }

    public class LicensedSitesSDHostResp
    {
        public string Website { get; set; }
        public string LicStatus { get; set; } = "";
        public string Features { get; set; } = "";
    }


    /// <summary>
    /// Check if the installed version needs update
    /// </summary>
    public class HostDetails
    {
        public string OS { get; set; } = "";
        public string OSPlatform { get; set; }
        public string SDHostType { get; set; }
        public string SDHostVersion { get; set; }
        public DateTime? UpdateCheckedOn { get; set; } = null;
        public int CheckForUpdateAfterDays { get; set; } = 2; //Check for update after every 2 days
    }

    public class ProductVersionApiResp
    {
        public string? Status_cd { get; set; }
        public string? Data { get; set; }
    }

    public class ProductVersionDetails
    {
        public string ProductName { get; set; }
        public string ProductLink {  get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
    }

}
