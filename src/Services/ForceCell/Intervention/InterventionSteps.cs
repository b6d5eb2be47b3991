/*
 * Loads intervention step texts from steps.json in the application folder and returns the step
 * list for a given problem and attempt number. The constructor parses the file once. It checks
 * that every message key named by a situation exists in Messages, and throws
 * ShouldNeverHappenException on the first missing key.
 */
using System;
using System.IO;
using Galroza.Model.Json;
using Galroza.Services.FilePaths;
using Galroza.Util.Exceptions;
using Newtonsoft.Json;

namespace Galroza.Services.ForceCell.Intervention
{
    public class InterventionSteps
    {
        private readonly InterventionStepsJsonStructure _allSteps;

        public InterventionSteps()
        {
            var allSteps = File.ReadAllText(Path.Combine(Paths.ApplicationPath, "steps.json"));
            _allSteps = JsonConvert.DeserializeObject<InterventionStepsJsonStructure>(allSteps);

            foreach (var kvp in _allSteps.Situations)
            {
                var situation = kvp.Key;
                var messageKeys = kvp.Value;
                foreach (var messageKey in messageKeys)
                {
                    if (!_allSteps.Messages.ContainsKey(messageKey))
                    {
                        throw new ShouldNeverHappenException(String.Format("Invalid message key: {0} for situation: {1}", messageKey, situation));
                    }
                }

            }
        }

        /// <summary>
        /// attempt is 1-based. For a situation with two message keys, attempt 1 returns the first
        /// key's steps, attempt 2 the second, and attempt 3 returns false with a total of 2. An
        /// unknown problem returns false with a total of 0.
        /// </summary>
        public (bool needsIntervention, string[] steps, int totalNumberOfTries) StepsFor(AssumedProblem problem, int attempt)
        {
            if (!_allSteps.Situations.ContainsKey(problem))
            {
                return (false, new string[0], 0);
            }

            var messageKeys = _allSteps.Situations[problem];

            if (attempt - 1 < messageKeys.Length)
            {
                var messageKey = messageKeys[attempt - 1];
                return (true, _allSteps.Messages[messageKey], messageKeys.Length);
            }

            return (false, new string[0], messageKeys.Length);
        }
    }
}
