using System.Resources;

namespace Quest.DataCompare.PL.Helpers
{
    /// <summary>
    /// Reads the texts of the provider layer's resource file.
    /// </summary>
    public static class ResStrHelper
    {
        private static readonly ResourceManager m_resourceManager =
            new ResourceManager("Quest.DataCompare.PL.Helpers.Strings", typeof(ResStrHelper).Assembly);

        /// <summary>
        /// Returns the text stored under the key.
        /// </summary>
        public static string GetResString(string key)
        {
            return m_resourceManager.GetString(key);
        }
    }
}
