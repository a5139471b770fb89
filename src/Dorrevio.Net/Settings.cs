/*
 * Exposes the appSetting section of the loaded YAML configuration as name and value pairs.
 */
using System.Collections.Specialized;
using Dorrevio.Net.Utility;
using YamlDotNet.RepresentationModel;

namespace Dorrevio.Net.Settings
{
    public enum WEBSITE_SETTING { WEBSITE_Address, WEBSITE_INTERNAL_APIDIR, WEBSITE_SERVICE_USER, WEBSITE_SERVICE_PASSWORD }

    public static class AppSetting
    {
        public static NameValueCollection Settings
        {
            get
            {
                // A fresh collection is built on each read. Every key and value must be a scalar
                // node, or the cast throws.
                NameValueCollection settings = new NameValueCollection();
                foreach (var entry in YamlConfManager.GetSection("appSetting").Children)
                    settings.Add(((YamlScalarNode)entry.Key).Value, ((YamlScalarNode)entry.Value).Value);
                return settings;
            }
        }
    }
}
