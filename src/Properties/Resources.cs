namespace MELDEMEX.Properties
{
    /// <summary>
    /// The images of Properties/Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("MELDEMEX.Properties.Resources", typeof(Resources).Assembly);

        internal static System.Drawing.Bitmap help
        {
            get { return (System.Drawing.Bitmap)resourceManager.GetObject("help"); }
        }
    }
}
