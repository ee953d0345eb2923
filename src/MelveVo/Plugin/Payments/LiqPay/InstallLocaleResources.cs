/*
 * Reads the plugin's resource XML into a name-to-value dictionary and hands it to the localization
 * service, which adds or overwrites those entries on install and update and deletes them by name
 * on uninstall.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.LiqPay
{
    /// <summary>
    /// The plugin's locale resources, from its resource file
    /// </summary>
    public static class InstallLocaleResources
    {
        /// <summary>
        /// Each LocaleResource element anywhere in the file gives one entry, with its Name
        /// attribute as the key and its Value child as the value (null when that child is absent);
        /// a repeated or missing name makes ToDictionary throw.
        /// </summary>
        private static IDictionary<string, string> ReadResources(string path)
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            return XDocument.Load(fileProvider.MapPath(path)).Descendants("LocaleResource")
                .ToDictionary(resource => (string)resource.Attribute("Name"), resource => (string)resource.Element("Value"));
        }

        public static Task InstallAsync()
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            return localizationService.AddOrUpdateLocaleResourceAsync(ReadResources(LiqPayDefaults.RESOURCES_PATH));
        }

        /// <summary>
        /// Brings the resources in again, so that keys added since the install appear
        /// </summary>
        public static Task UpdateAsync()
        {
            return InstallAsync();
        }

        public static Task UnInstallAsync(string path)
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            return localizationService.DeleteLocaleResourcesAsync(ReadResources(path).Keys.ToList());
        }
    }
}
