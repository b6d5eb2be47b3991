/*
 * Code-behind for a control that loads its markup and exposes one boolean dependency property,
 * PositiveIsConcentric, which is false by default, for bindings and styles to set.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galroza.Screens.ExerciseScreen.Metronome
{
	public partial class RevampedMetronome : UserControl
	{
		public static readonly DependencyProperty PositiveIsConcentricProperty =
			DependencyProperty.Register(nameof(PositiveIsConcentric),
										typeof(bool),
										typeof(RevampedMetronome),
										new PropertyMetadata(false));

		public bool PositiveIsConcentric
		{
			get => (bool) GetValue(PositiveIsConcentricProperty);
			set => SetValue(PositiveIsConcentricProperty, value);
		}

		public RevampedMetronome()
		{
			InitializeComponent();
		}
	}
}
