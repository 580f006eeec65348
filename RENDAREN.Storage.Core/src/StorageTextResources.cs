/*
 * Reads localized text by key from a named resource set in the given assembly, and can fill that
 * text's placeholders with arguments.
 */
#nullable enable

using System.Globalization;
using System.Reflection;
using System.Resources;

namespace RENDAREN.Storage
{
    internal sealed class StorageTextResources
    {
        readonly string baseName;
        readonly ResourceManager resources;

        public StorageTextResources(string baseName, Assembly assembly)
        {
            this.baseName = baseName;
            resources = new ResourceManager(this.baseName, assembly);
        }

        /// <summary>
        /// The text comes from the UI culture's resources; a missing key throws, naming both the
        /// resource set and the key.
        /// </summary>
        internal string Get(string key) => resources.GetString(key, CultureInfo.CurrentUICulture) ?? throw new MissingManifestResourceException("Missing storage text: " + baseName + "/" + key);

        /// <summary>
        /// The arguments are formatted with the current culture, which can differ from the UI
        /// culture.
        /// </summary>
        internal string Format(string key, params object[] arguments) => string.Format(CultureInfo.CurrentCulture, Get(key), arguments);
    }
}
