/*
 * Holds, for each category name, a map from problem key to its latest Slack status, fed by
 * RegisterCategory, ImportRestoredCategoryStatus and UpdateCategoryStatus. A category counts as
 * initialized only after restored status has been imported for it. MostRecentUpdate records the
 * time of the last import or status change; registering a category does not move it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galroza.Config;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Services.OperationsNotification.Logging.Events;
using Galroza.Services.OperationsNotification.Slack.Commands;

namespace Galroza.Services.OperationsNotification.Slack
{
    /// <summary>
    /// What the Slack notifier knows of every ops-logging category: its open problems and recently resolved ones.
    /// </summary>
    public class SlackState
    {
        /// <summary>
        /// Outer key is the category name; each inner map holds both open and resolved problems,
        /// told apart by MessageType.
        /// </summary>
        private readonly Dictionary<string, Dictionary<ICategoryKey, SlackCategoryStatus>> _categories =
            new Dictionary<string, Dictionary<ICategoryKey, SlackCategoryStatus>>();
        /// <summary>
        /// Names of categories whose restored status has been imported; AllCategoriesInitialized
        /// checks against it.
        /// </summary>
        private readonly HashSet<string> _restoredCategories = new HashSet<string>();

        public SlackState(IMachineIdentification machineInfo)
        {
            MachineInfo = machineInfo;
        }

        public IMachineIdentification MachineInfo { get; }

        public DateTime MostRecentUpdate { get; private set; } = DateTime.MinValue;

        public IEnumerable<KeyValuePair<string, Dictionary<ICategoryKey, SlackCategoryStatus>>> Categories => _categories;

        /// <summary>
        /// Leaves an existing category's problems untouched.
        /// </summary>
        public void RegisterCategory(string categoryName)
        {
            if (!_categories.ContainsKey(categoryName))
            {
                _categories[categoryName] = new Dictionary<ICategoryKey, SlackCategoryStatus>();
            }
        }

        public void ImportRestoredCategoryStatus(string categoryName, IReadOnlyDictionary<ICategoryKey, SlackCategoryStatus> problems)
        {
            // Replaces the category's problems outright, dropping any status received for it
            // before the import.
            _categories[categoryName] = problems.ToDictionary(pair => pair.Key, pair => pair.Value);
            _restoredCategories.Add(categoryName);
            MostRecentUpdate = DateTime.Now;
        }

        public void UpdateCategoryStatus(NotifyCategoryStatus request)
        {
            RegisterCategory(request.CategoryName);
            var statuses = _categories[request.CategoryName];
            switch (request.StatusEvent)
            {
                case ProblemBegan began:
                    // A repeated ProblemBegan for a problem still open only refreshes its latest
                    // details and keeps the entry; a new key, or one last resolved, gets a fresh
                    // open entry.
                    if (statuses.TryGetValue(began.Key, out var open) && open.MessageType == MessageType.OpenProblem)
                    {
                        open.MostRecentStatus = began.Details;
                    }
                    else
                    {
                        // Copies the status and time but forces the type to OpenProblem.
                        statuses[began.Key] = new SlackCategoryStatus(
                            new StatusDetails(began.Details.Status, MessageType.OpenProblem, began.Details.Time));
                    }

                    break;
                case ProblemResolved resolved:
                    // A resolution overwrites the entry whether or not the problem was known, so
                    // resolved keys stay in the map.
                    statuses[resolved.Key] = new SlackCategoryStatus(resolved.Details);
                    break;
            }

            MostRecentUpdate = DateTime.Now;
        }

        /// <summary>
        /// True when every registered category has been restored, and also true with none
        /// registered; registering a new category after a restore makes it false again.
        /// </summary>
        public bool AllCategoriesInitialized() => _categories.Keys.All(_restoredCategories.Contains);

        /// <summary>
        /// Counts open entries across all categories; for example, one category with two open and
        /// one resolved plus another with one open gives 3.
        /// </summary>
        public int CountProblems() =>
            _categories.Values.Sum(statuses => statuses.Values.Count(status => status.MessageType == MessageType.OpenProblem));
    }
}
