/*
 * Acts as the root object of config.json, nesting MachineOptions under "options".
 */
using Newtonsoft.Json;

namespace Galroza.Config
{
    public class RuntimeConfiguration
    {
        [JsonProperty("options")] public MachineOptions Options { get; set; }
    }
}
