/*
 * Code-behind for a metronome control that loads its markup and exposes two boolean dependency
 * properties for bindings or styles: ProtocolBitsVisible, true by default, and DPadVisible, false
 * by default.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galroza.Screens.ExerciseScreen.Metronome
{
	public partial class Metronome : UserControl
	{

		public static readonly DependencyProperty ProtocolBitsVisibleProperty =
			DependencyProperty.Register(nameof(ProtocolBitsVisible),
										typeof(bool),
										typeof(Metronome),
										new PropertyMetadata(true));

		public static readonly DependencyProperty DPadVisibleProperty =
			DependencyProperty.Register(nameof(DPadVisible),
										typeof(bool),
										typeof(Metronome),
										new PropertyMetadata(false));

		/// <summary>
		/// These wrappers read and write through the dependency property system, so a binding and
		/// code see the same value.
		/// </summary>
		public bool ProtocolBitsVisible
		{
			get => (bool) GetValue(ProtocolBitsVisibleProperty);
			set => SetValue(ProtocolBitsVisibleProperty, value);
		}

		public bool DPadVisible
		{
			get => (bool) GetValue(DPadVisibleProperty);
			set => SetValue(DPadVisibleProperty, value);
		}

		public Metronome()
		{
			InitializeComponent();
		}
	}
}
