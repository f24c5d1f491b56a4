/*
 * Asks the license server for a website's license record with one HTTP GET and wraps the outcome
 * in a TxnResp, so callers check IsSuccess instead of catching request errors. A success status
 * turns the JSON body into LicensedSitesLicSrvResp. Any other status stores the status code and
 * body text in TxnOutcome. Every call shares one static HttpClient.
 */
using System;
using System.Threading.Tasks;

using System.Text.Json;



namespace BridaZo.Browser.Extension
{
    /// <summary>
    /// Check License for User Website
    /// </summary>
    public static class CheckLicenseAPI
    {
        //This Method Checks the Server for provided Client Website and returns tokens
        public static async Task<TxnResp<LicensedSitesLicSrvResp>>CheckSiteLicense(string Website)
        {
            // Starts as a failure, so only the success branch sets IsSuccess to true and a caught
            // exception returns it unchanged.
            TxnResp<LicensedSitesLicSrvResp> RetObj = new TxnResp<LicensedSitesLicSrvResp>() { IsSuccess = false };

            string ReqURL = $"https://licenses.example/api/LicenseV3/GetLicenseForWebsite?Website={Website}&ProductName=BridaZo.Browser.Ext";

            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, ReqURL);
                request.Headers.Add("SDExtAuthToken", "YOUR_SD_EXT_AUTH_TOKEN");
               
                // ResponseContentRead buffers the whole body before returning, so the read below
                // comes from memory.
                HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                string Content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode == true)
                {
                    RetObj.RespObj = JsonSerializer.Deserialize<LicensedSitesLicSrvResp>(Content);
                    RetObj.IsSuccess = true;
                }
                else
                {
                    // For example, a 404 with body "x" gives "NotFound - x".
                    RetObj.TxnOutcome = $"{response.StatusCode} - {Content}";
                    RetObj.IsSuccess = false;
                }

            }
            catch (HttpRequestException httpEx)
            {
                // Only HttpRequestException is caught, so a JsonException from Deserialize reaches
                // the caller. When there is no inner exception, the text ends with " - ".
                RetObj.TxnOutcome = $"{httpEx.Message} - {httpEx.InnerException?.Message}";
            }

            return RetObj;
        }

        static HttpClient httpClient = new HttpClient();

     
       
    }
}
