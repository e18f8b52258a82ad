namespace Installer.UninstResources
{
    using System.Resources;

    /// <summary>
    /// The wizard's strings in ResourceUninst.resx of this folder.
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
                    resourceManager = new ResourceManager("Installer.UninstResources.ResourceUninst", typeof(ResourceUninst).Assembly);
                }

                return resourceManager;
            }
        }
    }
}
