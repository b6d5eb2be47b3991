/*
 * Value converter that turns an ExerciseSet into a setup view model for its movement mode. The
 * set's RepSchemeBasedCreator picks which of the four factories runs. Input that is not an
 * ExerciseSet converts to null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Galroza.Data.Domain;
using Galroza.Data.Extensions;
using Galroza.Screens.ExerciseScreen.MovementMode.Automatic;
using Galroza.Screens.ExerciseScreen.MovementMode.Manual;
using Galroza.Screens.ExerciseScreen.SetPositions;

namespace Galroza.Screens.ExerciseScreen.Converters
{
	public class SetToMovementModeViewModelConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var set = value as ExerciseSet;

			if (set != null)
			{
				// The first two factories read sequence or static data from the set and pass empty
				// callbacks. The last two both build a MarkerManualModeViewModel.
				return set.RepSchemeBasedCreator<object>(
					s => new LoopingRepSequenceSetupViewModel(set.ReadSequenceData(), () => { },  set.ExerciseConfiguration.PositiveIsConcentric),
					s => new StaticSetupViewModel(set.ReadStaticData(), () => {}),
					s => new MarkerManualModeViewModel(),
					s => new MarkerManualModeViewModel());
			}

			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
