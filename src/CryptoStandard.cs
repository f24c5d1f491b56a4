namespace BridaZo.Browser.Extension
{
    public enum CryptoStandard
    {
        /// <summary>
        /// Cryptographic Message Syntax - PKCS#7
        /// </summary>
        CMS,
        /// <summary>
        /// CAdES
        /// </summary>
        CADES
    }
}
