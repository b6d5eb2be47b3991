/*
 * Runs an ordered list of data fixers against the exercise-set data. NeedsFixes only checks
 * whether any fixer applies. Execute applies each fixer that reports it is needed, adds a
 * TaskDescription for it to the observable Tasks list, and then raises Finished. Both passes run
 * inside a session and a transaction opened through ExerciseSetDao, and every fixer gets the same
 * factory and MachineOptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Util;
using Galroza.Util.Wpf;

namespace Galroza.Services.DataFixes.Fixer
{
	public class DataFixer : BindableBase, ITaskListRunner
	{
		private readonly SessionWrapper _sessionWrapper;
		private readonly MachineOptions _options;
		private bool _finished;
		private readonly List<IDataFixer> _dataFixers;
		private readonly Stopwatch _stopwatch;

		public DataFixer(SessionWrapper sessionWrapper, MachineOptions options)
		{
			this._sessionWrapper = sessionWrapper;
			this._options = options;
			Tasks = new AsyncObservableCollection<TaskDescription>();
			// List order is run order, so later fixers see rows already changed by earlier ones.
			// For example, MachineGuidLocationIdFixer fills guid and location before
			// HardwareRevisionFixer and FillIsOriginalValue filter on them.
			_dataFixers = new List<IDataFixer>
				              {
					              new MachineTypeFixer(),
					              new MachineGuidLocationIdFixer(),
					              new HardwareRevisionFixer(),
					              new FillIsOriginalValue(),
					              new BrokenComparisonsFixer(),
				              };
			_stopwatch = new Stopwatch();
		}

		public bool NeedsFixes()
		{
			// Any stops at the first fixer that returns true, so the fixers after it are neither
			// checked nor timed.
			return _sessionWrapper.RunInSession(
				factory => factory.Get<ExerciseSetDao>().RunInTransaction(
					() => _dataFixers.Any(fixer => CheckForNeedsFix(fixer, factory, _options, _stopwatch))));
		}

		/// <summary>
		/// Times one NeedsThisFix call with the shared stopwatch and writes the title, elapsed
		/// milliseconds and result to the console.
		/// </summary>
		private static bool CheckForNeedsFix(IDataFixer fixer, IDaoFactory factory, MachineOptions options, Stopwatch stopwatch)
		{
			stopwatch.Restart();
			var result = fixer.NeedsThisFix(factory, options);
			stopwatch.Stop();
			Console.WriteLine($"{fixer.Title} took {stopwatch.ElapsedMilliseconds}ms to return a result of {result}");
			return result;
		}

		public AsyncObservableCollection<TaskDescription> Tasks { get; }

		public async Task Execute()
		{
			await Task.Delay(50);

			await _sessionWrapper.RunInSessionAsync(
				factory => Task.Run(() =>
					factory.Get<ExerciseSetDao>().RunInTransaction(
						() =>
							{
								// Where evaluates NeedsThisFix lazily, just before each ApplyFix,
								// so it reflects earlier fixers' changes. A fixer that rethrows
								// ends the loop at that point.
								foreach (var fixer in _dataFixers.Where(f => f.NeedsThisFix(factory, _options)))
								{
									var taskInProgress = TaskDescription.CreateInProgressTask(fixer.Title);
									Tasks.Add(taskInProgress);
									fixer.ApplyFix(factory, _options, taskInProgress);
								}
								return true;
							}
						)
					)
				);

			// Set only after the session work completes; the setter raises the change
			// notification.
			Finished = true;
		}

		public bool Finished
		{
			get { return _finished; }
			private set
			{
				_finished = value;
				NotifyPropertyChanged("Finished");
			}
		}
	}
}
