/*
 * Wraps ConfigJsonIO by building the config path from a directory, so callers pass directories
 * rather than file names.
 */
using System.Threading.Tasks;

namespace Galroza.Config
{
    public class MachineConfigurationService
    {
        public static RuntimeConfiguration LoadConfiguration(string directory,
                                                             string fallbackDirectory = null)
        {
            try
            {
                return ConfigJsonIO.Load(ConfigJsonIO.GetFilename(directory));
            }
            catch
            {
                if (fallbackDirectory == null)
                {
                    // A bare throw rethrows the original exception with its stack trace.
                    throw;
                }

                // An exception from the fallback load is not caught and reaches the caller.
                return ConfigJsonIO.Load(ConfigJsonIO.GetFilename(fallbackDirectory));
            }
        }

        public static Task<bool> SaveRuntimeConfig(RuntimeConfiguration config, string directory)
        {
            // Don't save null configs
            return config == null
                ? Task.FromResult(false)
                : ConfigJsonIO.Save(config, ConfigJsonIO.GetFilename(directory));
        }
    }
}
