/*
 * Builds a workout summary from series data in a recent window ending now, flattening the grouped
 * series into one list ordered by start time. Totals and averages are recomputed from that list on
 * each read and formatted as time strings. Continue publishes the end of the session, and the
 * graph command publishes the chosen exercise set.
 */
using System.Collections.Generic;
using System.Linq;
using Galroza.Data.Domain;
using Galroza.Infrastructure.Events;
using Galroza.Services;
using Galroza.Services.DataMongering;
using Galroza.Services.FilePaths;
using Galroza.Util.Extensions;
using NHibernate.Util;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;

namespace Galroza.ViewModels
{
	public class SummaryScreenViewModel : BindableBase
	{
		public SummaryScreenViewModel(IEventAggregator eventAggregator, SummarySeriesDataService seriesDataService)
		{
			ContinueCommand = new DelegateCommand(() =>
			{
				eventAggregator.GetEvent<CurrentSessionEnded>().Publish();
			}, () => eventAggregator != null);

			ViewGraphCommand =
				new DelegateCommand<ExerciseSet>(set => eventAggregator.GetEvent<ReadyForSummaryExerciseScreen>().Publish(set));


			// Debug builds summarize the last 15 days, release builds the last 2 hours.
			var howFarBackToLook = Capabilities.IsDebugBuild ? System.TimeSpan.FromDays(15) : System.TimeSpan.FromHours(2);
			var data = seriesDataService.PrepareData(System.DateTime.Now, howFarBackToLook);
			Series = data;
			FlattenedSeriesData = data.SelectMany((seriesCollection) => seriesCollection).OrderBy(series => series.StartTime).ToList();
		}

		public List<SummaryScreenSeriesData> FlattenedSeriesData { get; }
		public IEnumerable<IEnumerable<SummaryScreenSeriesData>> Series { get; }

		public DelegateCommand ContinueCommand { get; }

		int TotalExerciseSeconds => System.Convert.ToInt32(FlattenedSeriesData.Sum((seriesData) => seriesData.ElapsedSeconds));
		public string TotalExerciseTime => TotalExerciseSeconds.SecondsToTimeString();

		/// <summary>
		/// Wall time in UTC from the first set's start to the end of the last set by start time:
		/// sets starting at 10:00 and 10:20, the latter lasting 90 seconds, give 1290 seconds; no
		/// data gives 0.
		/// </summary>
		int TotalElapsedSeconds => FlattenedSeriesData.Any() ? System.Convert.ToInt32((FlattenedSeriesData
			.Last().StartTime.ToUniversalTime() + FlattenedSeriesData.Last().ElapsedTime -
			FlattenedSeriesData.First().StartTime.ToUniversalTime()).TotalSeconds) : 0;

		/// <summary>
		/// Mean exercise seconds per set, rounded by Convert.ToInt32 to the nearest even integer on
		/// ties: 250 seconds over 4 sets is 62.5, giving 62.
		/// </summary>
		int AverageSecondsPerSet =>
			TotalElapsedSeconds > 0 && FlattenedSeriesData.Count > 0
				? System.Convert.ToInt32((double) TotalExerciseSeconds / FlattenedSeriesData.Count)
				: 0;

		public string AverageTimePerSet => AverageSecondsPerSet.SecondsToTimeString();

		public string TotalElapsedTime => TotalElapsedSeconds.SecondsToTimeString();
		
		public DelegateCommand<ExerciseSet> ViewGraphCommand { get; }
	}
}
