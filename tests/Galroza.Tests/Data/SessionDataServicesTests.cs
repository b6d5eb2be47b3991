/*
 * Tests the note, routine, range-of-motion and e-stop data services on a fresh embedded Firebird
 * database, with one user saved by the constructor. The routine and range-of-motion services come
 * from Session.FromUser for that user and the Omni machine options. The note service is built
 * directly on the session wrapper, and e-stop events go straight through their DAO. The
 * range-of-motion checks also run against the service from Session.FromDemoMode, which is given no
 * session wrapper.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Galroza.Config;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Data.Events;
using Galroza.Data.Services;
using Galroza.Data.Services.Dao;
using Galroza.Model;
using Galroza.Services.ForceCell.Model;
using Galroza.Services.Session;
using Prism.Events;
using Xunit;

namespace Galroza.Tests.Data
{
    public class SessionDataServicesTests : IDisposable
    {
        private readonly FirebirdDatabase _db = new FirebirdDatabase();
        private readonly MachineOptions _options = new MachineOptions { MachineType = MachineType.Omni, MachineGuid = "machine-1", LocationId = 3 };
        private readonly User _user;

        public SessionDataServicesTests()
        {
            _user = _db.SaveUser(new User { FirstName = "Data", LastName = "User" });
        }

        public void Dispose() => _db.Dispose();

        [Fact]
        public void TodaysNoteIsNewUntilSavedThenReadBack()
        {
            var service = new NoteDaoNoteService(_db.Wrapper, _user);
            // Before any save, today's note is a new transient object dated today. After SaveNote,
            // the same call loads the stored note.
            var note = service.GetTodaysNote();
            Assert.True(note.IsTransient());
            Assert.Equal(DateTime.Today, note.NoteDate);

            // Over 200 characters of text, checked later by its ending.
            note.Notes = new string('x', 200) + " felt strong";
            service.SaveNote(note).Wait();

            var again = service.GetTodaysNote();
            Assert.False(again.IsTransient());
            Assert.EndsWith("felt strong", again.Notes);
        }

        [Fact]
        public void StoredRoutineKeepsItsExerciseListAndIsFoundByStartTime()
        {
            int id;
            // Saving and loading use separate Session instances, so the loaded routine comes from
            // the database.
            using (var service = Session.FromUser(new EventAggregator(), _options, _db.Wrapper, _user, false).RoutineService)
            {
                var routine = new StoredRoutine
                {
                    PreferredRoutineId = 1,
                    StartTime = new DateTime(2024, 2, 1, 9, 0, 0),
                    Exercises = new ObservableCollection<RoutineExercise>
                    {
                        new RoutineExercise { Index = 0, Exercise = ExerciseType.BeltSquat, Protocol = ProtocolType.Reps, ProtocolParameter = 8, ExerciseSetId = 5 },
                        new RoutineExercise { Index = 1, Exercise = ExerciseType.Row, Protocol = ProtocolType.Inroad, ProtocolParameter = 40 }
                    }
                };
                service.SaveRoutine(routine);
                id = routine.Id;
            }

            using (var service = Session.FromUser(new EventAggregator(), _options, _db.Wrapper, _user, false).RoutineService)
            {
                var loaded = service.GetByRoutineId(id);
                Assert.Equal(_user.Id, loaded.User.Id);
                Assert.Equal(new[] { ExerciseType.BeltSquat, ExerciseType.Row }, loaded.Exercises.Select(e => e.Exercise));
                // Only the exercise at index 0 has an ExerciseSetId, and the first unfinished
                // exercise is reported as index 1.
                Assert.Equal(1, loaded.FirstUnfinishedExercise);
                // The routine starts on 1 February at 9:00, so a query from 31 January finds it
                // and a query from 2 February does not.
                Assert.Single(service.GetRoutinesAfterTime(new DateTime(2024, 1, 31)));
                Assert.Empty(service.GetRoutinesAfterTime(new DateTime(2024, 2, 2)));
            }
        }

        [Fact]
        public void RangesOfMotionMatchWithinToleranceEitherWayRound()
        {
            var events = new EventAggregator();
            var saved = 0;
            events.GetEvent<RangeOfMotionSaved>().Subscribe(() => saved++);
            var set = new ExerciseSet(1) { Exercise = ExerciseType.Row, MachineGuid = "machine-1", LocationId = 3 };

            var service = Session.FromUser(events, _options, _db.Wrapper, _user, false).RangeOfMotionService;
            // Saves an Automatic range from 2.5 to 20.125 for the set's exercise and machine, and
            // one RangeOfMotionSaved event follows.
            var rom = service.CreateRangeOfMotion(set, RangeType.Automatic, 2.5m, 20.125m, new DateTime(2024, 4, 4));
            service.SaveRangeOfMotion(rom).Wait();
            Assert.Equal(1, saved);

            // 2.54 to 20.1 differs by 0.04 and 0.025 and matches, also with the ends swapped. A
            // start of 2.6 differs by 0.1 and does not match, and neither does the Static range
            // type.
            Assert.Single(service.GetRangesThatMatchRange(set, RangeType.Automatic, 2.54m, 20.1m));
            Assert.Single(service.GetRangesThatMatchRange(set, RangeType.Automatic, 20.1m, 2.54m));
            Assert.Empty(service.GetRangesThatMatchRange(set, RangeType.Automatic, 2.6m, 20.125m));
            Assert.Empty(service.GetRangesThatMatchRange(set, RangeType.Static, 2.5m, 20.125m));
            Assert.Equal(20.125m, service.GetRangesOfMotion(set, RangeType.Automatic).Single().EndPosition);

            // After two Static saves for the same set in demo mode, only the second range, from 2
            // to 6, remains, and 6.04 to 1.96 matches it with the ends reversed.
            var demo = Session.FromDemoMode(events, _options).RangeOfMotionService;
            demo.SaveRangeOfMotion(demo.CreateRangeOfMotion(set, RangeType.Static, 1m, 5m, DateTime.Now)).Wait();
            demo.SaveRangeOfMotion(demo.CreateRangeOfMotion(set, RangeType.Static, 2m, 6m, DateTime.Now)).Wait();
            Assert.Equal(2m, demo.GetRangesOfMotion(set, RangeType.Static).Single().StartPosition);
            Assert.Single(demo.GetRangesThatMatchRange(set, RangeType.Static, 6.04m, 1.96m));
        }

        [Fact]
        public void OnlyUnsyncedEstopEventsNeedSyncingOldestFirst()
        {
            _db.Wrapper.RunInSession(f =>
            {
                var dao = f.Get<EstopStatusEventDao>();
                dao.RunInTransaction(() =>
                {
                    // e2 is saved before e1 but has the later creation date.
                    dao.Save(new EstopStatusEvent { CloudId = "e2", MachineGuid = "m", Context = "{}", Status = EstopStatus.Triggered, DateCreated = new DateTime(2024, 1, 2) });
                    dao.Save(new EstopStatusEvent { CloudId = "e1", MachineGuid = "m", Context = "{}", Status = EstopStatus.AllClear, DateCreated = new DateTime(2024, 1, 1) });
                    dao.Save(new EstopStatusEvent { CloudId = "e0", MachineGuid = "m", Context = "{}", Status = EstopStatus.AllClear, DateCreated = new DateTime(2023, 1, 1), DateSynced = new DateTime(2023, 1, 2) });
                    return true;
                });
                // e0 already has a DateSynced and is left out. The others come oldest DateCreated
                // first, so e1 comes before e2.
                Assert.Equal(new[] { "e1", "e2" }, dao.GetEventsThatNeedSyncing().Select(e => e.CloudId));
            });
        }
    }
}
