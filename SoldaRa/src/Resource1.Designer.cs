namespace SoldaRa
{
    /// <summary>
    /// Strongly typed access to the images of Resource1.resx.
    /// </summary>
    internal class Resource1
    {
        private static System.Resources.ResourceManager mResourceManager;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (mResourceManager == null)
                {
                    mResourceManager = new System.Resources.ResourceManager("SoldaRa.Resource1", typeof(Resource1).Assembly);
                }
                return mResourceManager;
            }
        }

        internal static System.Drawing.Bitmap arrowBottom1 { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("arrowBottom1"); } }
        internal static System.Drawing.Bitmap arrowRight1 { get { return (System.Drawing.Bitmap)ResourceManager.GetObject("arrowRight1"); } }
        internal static System.Drawing.Icon OmnicastGW_icon_16_green { get { return (System.Drawing.Icon)ResourceManager.GetObject("OmnicastGW_icon_16_green"); } }
        internal static System.Drawing.Icon OmnicastGW_icon_16_red { get { return (System.Drawing.Icon)ResourceManager.GetObject("OmnicastGW_icon_16_red"); } }
    }
}
