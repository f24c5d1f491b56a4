using System.Collections.Generic;



namespace BridaZo.Browser.Extension
{
    /// <summary>
    /// Connected Readers List
    /// </summary>
    public class PCSCReader
    {
        public List<string>? SCReaders { get; set; }
    }

    /// <summary>
    /// Class to Store PIN Change Parameters
    /// </summary>
    public class PINChangeInfo
    {
        public string? OldPin { get; set; }
        public string? NewPin { get; set; }
    }

   
}
