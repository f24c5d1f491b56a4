/*
 * Checks a license JWT against a fixed P-256 ECDSA public key stored as base64
 * SubjectPublicKeyInfo, and turns its claims into a LicensedSitesSDHostResp for one website. The
 * static fields initialise in textual order: decode the key, slice out X and Y, build the ECDsa,
 * then the validation parameters that use it. The status starts as "Active". It is overwritten
 * when the "Ver" claim lacks the current OS letter, or with "Expired" when the lifetime check
 * fails.
 */
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
namespace BridaZo.Browser.Extension
{
    public static class SDVerifyJWT
    {
        private const string SDJWTECDsaPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEAUhoskSoG1peZVykSLOnT0nja9Y6N90Yn41ovM8gBrBQGgbE2RxqPiyXjERd4GMuzze8n1+iY4f/BH9tKEczpw==";

        /// <summary>
        /// The fields below read this array during static initialisation, so it must stay declared
        /// above them.
        /// </summary>
        private static readonly byte[] LicJWTPublicKeyBytes = Convert.FromBase64String(SDJWTECDsaPublicKey);
        //The raw coordinates X || Y (64 bytes) are at the end of the SubjectPublicKeyInfo (SPKI) blob.
        private static byte[] ecPointBytes = LicJWTPublicKeyBytes.TakeLast(64).ToArray();

        //X = first 32 bytes
        private static byte[] pubKeyX = ecPointBytes.Take(32).ToArray();
        //Y = last 32 bytes
        private static byte[] pubKeyY = ecPointBytes.TakeLast(32).ToArray();

        //Create ECDSA instance with the extracted parameters
        private static ECDsa ecdsa = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = pubKeyX, Y = pubKeyY }
        });

        /// <summary>
        /// Only the signature, the ES256 algorithm and the lifetime are checked, not issuer or
        /// audience. With the 5-minute skew, a token that expired 4 minutes ago still passes.
        /// </summary>
        private static readonly TokenValidationParameters LicJwtValidationParms = new TokenValidationParameters
        {
            ValidateAudience = false,
            ValidateIssuer = false,
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new ECDsaSecurityKey(ecdsa),
            ValidAlgorithms = new[] { "ES256" },
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromMinutes(5), // Add some clock skew for network delays
            SaveSigninToken = true,
            RoleClaimType = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role"
        };
        private static JwtSecurityTokenHandler jwtSecurityTokenHandler = new JwtSecurityTokenHandler();



        /// <summary>
        /// Check if JWT is Valid and provide Claims
        /// </summary>
        /// <param name="Website"></param>
        /// <param name="LicJWTToken"></param>
        /// <returns></returns>
        public static LicensedSitesSDHostResp GetClaimsByValidatingLicJWT( string Website, string LicJWTToken)
        {
            // Website only echoes the caller's argument and is not compared with any claim.
            LicensedSitesSDHostResp VerifyResp = new LicensedSitesSDHostResp() { Website = Website, LicStatus = "Active" }; 
            try
            {
           
                // Throws on a bad signature, a disallowed algorithm or an invalid lifetime. Only
                // the expiry case is caught below, so other failures reach the caller.
                var principal = jwtSecurityTokenHandler.ValidateToken(LicJWTToken, LicJwtValidationParms, out var validatedToken);

                if (validatedToken is not JwtSecurityToken)
                {
                    throw new SecurityTokenValidationException($"License JWT token for domain {Website} was found to be invalid. Delete entry and try again or contact provider.");
                }
                // A missing Ver claim becomes "", which fails every platform check below. On
                // Windows, for example, the status becomes "Not for Windows".
                string Ver = principal.Claims.FirstOrDefault(kn => kn.Type == "Ver")?.Value ?? "";
                

                // For example, Ver "WL" keeps "Active" on Windows and Linux but gives "Not for
                // OSX" on macOS.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) == true) 
                {
                    //WINDOWS 
                    if (Ver.Contains('W') == false)
                    {
                        VerifyResp.LicStatus = "Not for Windows";
                    };
                }                
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) == true) 
                {
                    //LINUX 
                    if (Ver.Contains('L') == false)
                    {
                        VerifyResp.LicStatus = "Not for Linux";
                    };
                }
                
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) == true)
                {
                //OSX
                if (Ver.Contains('O') == false)
                    {
                        VerifyResp.LicStatus = "Not for OSX";
                    };
                }


                // Features is read even when the platform check has changed the status. A missing
                // claim gives "".
                VerifyResp.Features= principal.Claims.FirstOrDefault(ss=>ss.Type=="Features")?.Value?? "";
                
            }
            catch (SecurityTokenExpiredException){
                // Features stays "" here because reading the claims was skipped.
                VerifyResp.LicStatus = "Expired";
            }
            

            return VerifyResp;
        }
   

       



    }
}
