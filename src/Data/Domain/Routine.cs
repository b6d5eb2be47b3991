/*
 * Models a workout routine: a named, ordered list of RoutineExercise entries, plus labels that
 * track progress. A static constructor builds the preset routines, maps them to machine types and
 * indexes them by Id. GetRoutinesForMachine hands out clones, so edits to those copies do not
 * reach the presets. Whenever the Exercises collection changes, except by replacement, each
 * entry's Index is renumbered to its position. InsertionIndex marks where new exercises go;
 * DetermineInsertionIndex sets it (Clone calls it) and must run before AddExercise, since at -1
 * the insert throws.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Galroza.Util.Extensions;
using Galroza.Model;

namespace Galroza.Data.Domain
{
    public class Routine : ICloneable, INotifyPropertyChanged
    {
        private static readonly Dictionary<MachineType, ObservableCollection<Routine>> RoutinesForMachines;
        /// <summary>
        /// Filled with the preset routines; later writes with the same Id overwrite earlier ones.
        /// </summary>
        public static readonly Dictionary<int, Routine> RoutinesById = new Dictionary<int, Routine>();
        private ObservableCollection<RoutineExercise> _exercises;
        /// <summary>
        /// -1 means not yet determined. Once set, only AddExercise and RemoveExercise move it.
        /// </summary>
        private int InsertionIndex { get; set; } = -1;

        public string Name { get; set; }
        public string Description { get; set; }

        public ObservableCollection<RoutineExercise> Exercises
        {
            get => _exercises;
            // Moves the collection-change subscription from the old collection to the new one
            // before storing it, so only the current collection drives renumbering. Assigning does
            // not renumber entries already in the new collection.
            set
            {
                UpdateListeners(_exercises, value);
                _exercises = value;
            }
        }

        void UpdateListeners(ObservableCollection<RoutineExercise> oldExercises, ObservableCollection<RoutineExercise> newExercises)
        {
            // A null on either side is skipped, so the first assignment only subscribes and
            // assigning null only unsubscribes.
            if (oldExercises != null)
                oldExercises.CollectionChanged -= UpdateExerciseOrder;
            if (newExercises != null)
                newExercises.CollectionChanged += UpdateExerciseOrder;
        }

        void UpdateExerciseOrder(object sender, NotifyCollectionChangedEventArgs e)
        {
            // A replacement keeps every position, so no renumbering is needed.
            if (e.Action == NotifyCollectionChangedAction.Replace) return;
            var i = 0;
            // Makes Index match list position. For example, removing the middle entry of [A0, B1,
            // C2] leaves [A0, C1].
            foreach (var exercise in Exercises)
            {
                exercise.Index = i;
                i++;
            }
            // Only ButtonLabel is announced, although IsStarted and IsFinished may have changed
            // too.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ButtonLabel)));
        }

        public int Id { get; private set; }
        public bool CanAdd { get; set; }
        public bool CanMove { get; set; }
        public int StoredRoutineId { get; set; }

        public bool IsStarted => Exercises.Any(e => e.IsDone);

        public string ButtonLabel => $"{ButtonStateLabel} Workout";

        /// <summary>
        /// Gives "Start" when nothing is done, including an empty list; "Continue" when some but
        /// not all entries are done; and "See Finished" when all are done.
        /// </summary>
        private string ButtonStateLabel
        {
            get
            {
                if (!IsStarted)
                {
                    return "Start";
                }
                if (!IsFinished)
                {
                    return "Continue";
                }
                return "See Finished";
            }
        }

        public string TitleStateLabel
        {
            get
            {
                if (!IsStarted)
                {
                    return "";
                }
                if (!IsFinished)
                {
                    return "In Progress";
                }
                return "Finished";
            }
        }

        /// <summary>
        /// An empty list counts as not finished; All alone would return true for it.
        /// </summary>
        public bool IsFinished
        {
            get
            {
                if (Exercises.Any())
                {
                    return Exercises.All(e => e.IsDone);
                }
                return false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [SuppressMessage("ReSharper", "ObjectCreationAsStatement")]
        static Routine()
        {
            // Preset routines keep InsertionIndex at -1; only their clones get it determined.
            var routineInroadUpperStart = new ObservableCollection<Routine>
            {
                new Routine()
                {
                    Id = 1,
                    Name = "GALROZA Big 4",
                    Description = "A Full Body workout",
                    CanMove = true,
                    Exercises = FromEnumerable(new[]
                    {
                        ExerciseType.BeltSquat,
                        ExerciseType.Row,
                        ExerciseType.FlatPress,
                        ExerciseType.PullDown,
                    }),
                }
            };
            var routineInroadLowerStart = new ObservableCollection<Routine>
            {
                new Routine
                {
                    Id = 3,
                    Name = "GALROZA Big 3",
                    Description = "A Full Body workout",
                    CanMove = true,
                    Exercises = FromEnumerable(new[]
                    {
                        ExerciseType.LegPress,
                        ExerciseType.ChestPress,
                        ExerciseType.Row,
                    }),
                }
            };
            var routineTowerUpperStart = new ObservableCollection<Routine>
            {
                new Routine
                {
                    Id = 5,
                    Name = "GALROZA Big 5",
                    Description = "A Full Body workout",
                    CanMove = true,
                    Exercises = FromEnumerable(new []
                    {
                        ExerciseType.DeadLift,
                        ExerciseType.BenchPress,
                        ExerciseType.BenchRow,
                        ExerciseType.OverheadPress,
                        ExerciseType.PullDown,
                    }),
                },
            };

            // Inroad3 maps to an empty list, so no routines are offered for it.
            RoutinesForMachines = new Dictionary<MachineType, ObservableCollection<Routine>>
            {
                { MachineType.DualInroadLowerStart,  routineInroadUpperStart },
                { MachineType.DualInroadUpperStart, routineInroadLowerStart },
                { MachineType.DualTowerUpperStart,  routineTowerUpperStart },
                { MachineType.Inroad3, new ObservableCollection<Routine>() }
            };

            // Registers every preset so that GetById and HaveRoutine can find them.
            UpdateRoutinesById(routineInroadUpperStart);
            UpdateRoutinesById(routineInroadLowerStart);
            UpdateRoutinesById(routineTowerUpperStart);
        }

        public bool ProtocolIsLocked { get; set; }

        public int FirstUnfinishedExercise
        {
            get
            {
                // Relies on Index matching list position, which UpdateExerciseOrder maintains
                // after structural changes.
                return Exercises.SafeFirstNotMatching(e => e.IsDone, e => e.Index);
            }
        }

        private static void UpdateRoutinesById(ObservableCollection<Routine> routines)
        {
            foreach (var routine in routines)
            {
                RoutinesById[routine.Id] = routine;
            }
        }

        public static bool HaveRoutine(int routineId) => RoutinesById.ContainsKey(routineId);

        /// <summary>
        /// Returns null for an unknown Id. A found routine is the shared preset itself, not a
        /// clone.
        /// </summary>
        public static Routine GetById(int routineId)
        {
            RoutinesById.TryGetValue(routineId, out var retval);
            return retval;
        }

        private static ObservableCollection<RoutineExercise> FromEnumerable(
            IEnumerable<ExerciseType> collection)
        {
            // Indices are set by hand here because no collection listener is attached to this new
            // collection yet.
            var index = 0;
            var result = new ObservableCollection<RoutineExercise>();
            foreach (var exerciseType in collection)
            {
                result.Add(new RoutineExercise
                {
                    Index = index,
                    Exercise = exerciseType
                });
                index++;
            }
            return result;
        }

        public void AddExercise(ExerciseType exerciseType)
        {
            // With 2 of 4 exercises done, InsertionIndex is 2: X goes to position 2 and Y then to
            // 3, so repeated adds keep their order right after the done entries. The insert also
            // triggers a full renumbering.
            _exercises.Insert(InsertionIndex, new RoutineExercise
            {
                Index = InsertionIndex,
                Exercise = exerciseType
            });
            InsertionIndex += 1;
        }

        public void RemoveExercise(RoutineExercise routineExercise)
        {
            // An entry that is not in the list is ignored.
            if (_exercises.Contains(routineExercise))
            {
                _exercises.Remove(routineExercise);
                // If this exercise was done before we insert
                if (routineExercise.Index < InsertionIndex)
                {
                    InsertionIndex -= 1;
                }
            }
        }

        public object Clone()
        {
            // Exercises is assigned in the initializer, so the listener is attached before the
            // loop and each Add renumbers.
            var clone = new Routine
            {
                Id = Id,
                Name = Name,
                Description = Description,
                StoredRoutineId = StoredRoutineId,
                CanAdd = CanAdd,
                CanMove = CanMove,
                ProtocolIsLocked = ProtocolIsLocked,
                Exercises = new ObservableCollection<RoutineExercise>()
            };
            foreach (var exercise in Exercises)
            {
                // Only these five fields are copied; any other state on RoutineExercise starts at
                // its defaults in the clone.
                clone.Exercises.Add(new RoutineExercise
                {
                    Exercise = exercise.Exercise,
                    ExerciseSetId = exercise.ExerciseSetId,
                    Index = exercise.Index,
                    Protocol = exercise.Protocol,
                    ProtocolParameter = exercise.ProtocolParameter
                });
            }
            // The clone starts at -1, so its insertion point is recomputed from the copied
            // entries.
            clone.DetermineInsertionIndex();
            return clone;
        }

        public static ObservableCollection<Routine> GetRoutinesForMachine(MachineType type)
        {
            var retval = new ObservableCollection<Routine>();
            // An unknown machine type yields a fresh empty collection; a known one yields fresh
            // clones on every call.
            if (!RoutinesForMachines.TryGetValue(type, out var presets))
            {
                return retval;
            }
            foreach (var routine in presets)
            {
                retval.Add((Routine)routine.Clone());
            }
            return retval;
        }

        /// <summary>
        /// Builds a new routine on each access, with an empty list and InsertionIndex still -1.
        /// </summary>
        public static Routine Custom =>
            new Routine
                {
                    Name = "Custom",
                    Description = "Choose your own GALROZA adventure",
                    Id = 69,
                    CanAdd = true,
                    CanMove = true,
                    Exercises = new ObservableCollection<RoutineExercise>(),
                };

        public void ApplyRoutineData(Routine routine)
        {
            Name = routine.Name;
            Id = routine.Id;
            StoredRoutineId = routine.StoredRoutineId;
            // Appends rather than replaces, and adds the source's own entry objects, so the
            // renumbering triggered here also changes their Index as seen by the source routine.
            // CanAdd, CanMove and ProtocolIsLocked are not copied.
            foreach (var exercise in routine.Exercises)
            {
                Exercises.Add(exercise);
            }

            Description = routine.Description;
        }

        public void DetermineInsertionIndex()
        {
            // Runs only once; an already chosen insertion point is kept.
            if (InsertionIndex != -1) return;
            // When some entries are done, the point is the count of done entries; otherwise it is
            // the end of the list. For example, [done, done, open] gives 2, three open entries
            // give 3, and an empty list gives 0.
            InsertionIndex =
                Exercises.Any(e => e.IsDone) ? Exercises.Count(e => e.IsDone) : Exercises.Count;
        }
    }
}
