/*
 * Maps a machine configuration to its WPF layout values by runtime type. Any type other than
 * OmniConfiguration or AlphaConfiguration gets null, and so does a null configuration.
 */
using Galroza.Data.Domain;

namespace Galroza.Data.Wpf
{
    public static class IMachineConfigurationExtensions
    {
        public static MachineImageDimensions ImageDimensions(this IMachineConfiguration machineConfiguration)
        {
            return machineConfiguration is OmniConfiguration ? OmniConfigurationExtensions.ImageDimensions()
                : machineConfiguration is AlphaConfiguration ? AlphaConfigurationExtensions.ImageDimensions()
                : null;
        }

        public static MetronomeDimensions Dimensions(this IMachineConfiguration machineConfiguration)
        {
            // Omni dimensions depend on the pulley in use, so they go through the instance
            // extension. That result is never null, so ?? reaches the Alpha check only for
            // configurations that aren't Omni.
            return (machineConfiguration as OmniConfiguration)?.Dimensions()
                ?? (machineConfiguration is AlphaConfiguration ? AlphaConfigurationExtensions.Dimensions() : null);
        }
    }
}
