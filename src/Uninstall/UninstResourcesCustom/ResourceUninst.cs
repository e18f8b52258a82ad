namespace Installer.UninstResourcesCustom
{
    using System.Resources;

    /// <summary>
    /// The product's own wizard strings, which take precedence over the standard ones where they are not empty.
    /// </summary>
    public static class ResourceUninst
    {
        private static ResourceManager resourceManager;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                {
                    resourceManager = new ResourceManager("Installer.UninstResourcesCustom.ResourceUninst", typeof(ResourceUninst).Assembly);
                }

                return resourceManager;
            }
        }
    }
}
