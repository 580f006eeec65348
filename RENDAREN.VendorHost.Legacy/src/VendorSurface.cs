/*
 * Bundles a device with the WPF control that displays it, the plugin path and a resolved layout;
 * every value is fixed at construction.
 */
using System.Windows.Controls;

namespace RENDAREN.VendorHost.Legacy
{
    internal sealed class VendorSurface
    {
        public VendorSurface(
            VendorDevice device,
            UserControl content,
            string pluginPath,
            uint resolvedLayout)
        {
            Device = device;
            Content = content;
            PluginPath = pluginPath;
            ResolvedLayout = resolvedLayout;
        }

        public VendorDevice Device { get; }
        public UserControl Content { get; }
        public string PluginPath { get; }
        /// <summary>
        /// Passed in separately from Device.Layout.
        /// </summary>
        public uint ResolvedLayout { get; }
    }
}
