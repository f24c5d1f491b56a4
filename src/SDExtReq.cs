using System;
using System.Linq;
using System.Text.Json.Serialization;


namespace BridaZo.Browser.Extension
{
    /// <summary>
    /// Object that is received from the Extension.js or the AIR 
    /// </summary>
    public class SDExtReq
    {
       
        public string? text { get; set; }
        public string? action { get; set; }
        public string? authToken { get; set; }
        
        public string? hash { get; set; }
        public string? hashAlgorithm { get; set; }
        public string? certThumbPrint { get; set; }
        public bool? showExpired { get; set; }
        
        public string? PAN { get; set; }
        public string? xmlSignParms { get; set; }
        public string? xmlDoc { get; set; }
        public string? b64Data { get; set; }
        public bool? useOAEPPadding { get; set; }
        public int? keyUsageFilter { get; set; }
        public int? certIncludeOptions { get; set; }
        public int? x509RevocationMode { get; set; }
        public string? PKCS11Lib { get; set; }
        public string? certSubject { get; set; }
        public string? certIssuer { get; set; }
        public ulong? keyBits { get; set; }
        public bool? forceUserPinChangeIfDefault { get; set; }
        public string? extensions { get; set; }
        public bool? onlyConnected { get; set; }
        public string? nonce { get; set; }
        public string? src { get; set; }
        public string? browser { get; set; }
        //The extension html page sends the url (only origin part), which triggers actions in the host app. This is useful when the request needs to be 
        //authorised - if not the popup dialog asks to accept the request 
        public string? origin { get; set; }
        public string ?forLicSite {  get; set; }


    }

    /// <summary>
    /// Signer object with status (success or failure). "result" field value depends on action value in the SDExtReq object 
    /// </summary>
    public class SDExtResp
    {
        //suceess = 200, failure = 401, not found = 404 ..
        [JsonInclude] public int status_cd { get; set; } = 200; // 200 OK | 401 Failed | 404 Not Found
        [JsonInclude] public string? result { get; set; } //if action is known, send the required info in the "result" field 
        [JsonInclude]public string? nonce { get; set; }= "123"; //send the nonce for authentication and prevent replay attack of a response object


    }


}
