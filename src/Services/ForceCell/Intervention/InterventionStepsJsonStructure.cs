/*
 * Shape of steps.json: named step lists under "messages", and for each problem an ordered list of
 * message keys under "situations".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Galroza.Services.ForceCell.Intervention
{
    public class InterventionStepsJsonStructure
    {
        [JsonProperty("messages")]
        public Dictionary<string, string[]> Messages { get; set; }

        [JsonProperty("situations")]
        public Dictionary<AssumedProblem, string[]> Situations { get; set; }
    }
}
