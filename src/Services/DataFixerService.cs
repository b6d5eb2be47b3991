/*
 * Repairs stored exercise sets in place. FixData opens one session and runs two passes through an
 * ExerciseSetDao, each inside its own RunInTransaction call. The first pass sets Protocol to 0 on
 * every Workout row whose Protocol is null. The second rewrites generic exercise types to the
 * variants for the configured machine type. Each pass adds a TaskDescription to the shared task
 * list only when it finds work, and each marks its task failed and rethrows on error so the caller
 * sees the failure.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Model;
using Galroza.Util.Wpf;

namespace Galroza.Services
{
    public class DataFixerService
    {
        private readonly SessionWrapper _sessionWrapper;
        private readonly ObservableCollection<TaskDescription> _taskList;
        private readonly MachineOptions _options;

        public DataFixerService(SessionWrapper sessionWrapper, ObservableCollection<TaskDescription> taskList, MachineOptions options)
        {
            _sessionWrapper = sessionWrapper;
            _taskList = taskList;
            _options = options;
        }

        public void FixData()
        {
            _sessionWrapper.RunInSession(factory =>
            {
                UpdateNoProtocolRecords(factory.Get<ExerciseSetDao>());
                UpdateWrongMachineRecords(factory.Get<ExerciseSetDao>());
            });
        }

        private void UpdateNoProtocolRecords(ExerciseSetDao setDao)
        {
            setDao.RunInTransaction(() =>
            {
                // The check comes first so that no task is added to the list when no set lacks a
                // protocol.
                if (!setDao.AnySetsWithoutProtocol())
                {
                    return false;
                }

                var fixTask = TaskDescription.CreateInProgressTask("Updating Exercise Sets with no protocol specified to Inroad...");
                _taskList.Add(fixTask);
                try
                {
                    // Raw SQL against the Workout table, not the mapped entity. numFixed is the
                    // row count that SqlUpdate returns and is shown in the task text, for example
                    // "Fixed all 12".
                    var numFixed = setDao.SqlUpdate("UPDATE Workout SET Protocol=0 WHERE Protocol IS NULL");
                    fixTask.MarkDone("Fixed all " + numFixed);
                    return true;
                }
                catch
                {
                    fixTask.MarkFailed("Failed");
                    throw;
                }
            });
        }

        private void UpdateWrongMachineRecords(ExerciseSetDao setDao)
        {
            setDao.RunInTransaction(() =>
            {
                // Omni machines keep the generic exercise types, so nothing is remapped.
                if (_options.IsOmni())
                {
                    return true;
                }

                // Maps each generic type to its machine-specific replacement, so on a Horizontal
                // machine a set stored as Squat becomes AlphaSquat. A machine type with no case
                // here leaves the map empty, and the method returns at the next check.
                var typeMapping = new Dictionary<ExerciseType, ExerciseType>();
                switch (_options.MachineType)
                {
                    case MachineType.Horizontal:
                        typeMapping[ExerciseType.Squat] = ExerciseType.AlphaSquat;
                        typeMapping[ExerciseType.LegPress] = ExerciseType.AlphaLegPress;
                        break;
                    case MachineType.Vertical:
                        typeMapping[ExerciseType.PullDown] = ExerciseType.VerticalPulldown;
                        typeMapping[ExerciseType.Row] = ExerciseType.VerticalRow;
                        typeMapping[ExerciseType.ChestPress] = ExerciseType.VerticalChestPress;
                        typeMapping[ExerciseType.OverheadPress] = ExerciseType.VerticalOverheadPress;
                        break;
                    case MachineType.Core:
                        typeMapping[ExerciseType.BackExtension] = ExerciseType.CoreBackExtension;
                        typeMapping[ExerciseType.Crunch] = ExerciseType.CoreCrunch;
                        break;
                }

                if (typeMapping.Count == 0)
                {
                    return true;
                }

                var numUpdated = 0;
                var taskShown = false;
                // Created up front but added to the list only once a query finds matching sets, so
                // a database that is already fixed shows no task.
                var updateTask = TaskDescription.CreateInProgressTask("Updating to machine specific exercise identifiers...");
                try
                {
                    foreach (var oldType in typeMapping.Keys)
                    {
                        var localCopyOfType = oldType;
                        // The query is deferred: Any() and the foreach below each run it against
                        // the database.
                        var setsToUpdate = setDao.LinqQuery().Where(s => s.Exercise == localCopyOfType);
                        if (setsToUpdate.Any() && !taskShown)
                        {
                            _taskList.Add(updateTask);
                            taskShown = true;
                        }

                        foreach (var set in setsToUpdate)
                        {
                            // Sets are saved one at a time, and the running count is shown, for
                            // example "3 so far" after the third set.
                            set.Exercise = typeMapping[oldType];
                            setDao.SaveOrUpdate(set);
                            numUpdated++;
                            updateTask.MarkInProgress(numUpdated + " so far");
                        }
                    }

                    // When no set was updated the task was never shown, so it is left as it is
                    // rather than marked done.
                    if (numUpdated > 0)
                    {
                        updateTask.MarkDone("Done");
                    }

                    return true;
                }
                catch
                {
                    updateTask.MarkFailed("Failed");
                    throw;
                }
            });
        }
    }
}
