namespace BridaZo.Browser.Extension.Properties
{
    /// <summary>
    /// Images embedded in the program, read by the forms' designer code
    /// </summary>
    internal static class Resources
    {
        internal static System.Drawing.Bitmap png_icon_32_px
        {
            get { return new System.Drawing.Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("BridaZo.Browser.Extension.Properties.png_icon_32_px.png")); }
        }
    }
}
