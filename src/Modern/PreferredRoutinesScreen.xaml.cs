/*
 * Shows preferred routines in drag-and-drop lists and leaves the drag and drop rules to static
 * checks on PreferredRoutineScreenViewModel.
 */
namespace Galroza.Modern {
	using System;
	using System.Windows;

	using Galroza.UI.DragDrop;

	using ViewModels;

	/// <summary>
	/// Interaction logic for PreferredRoutinesScreen.xaml
	/// </summary>
	public partial class PreferredRoutinesScreen {
		public PreferredRoutinesScreen( PreferredRoutineScreenViewModel viewModel ) {
			InitializeComponent();

			DataContext = viewModel;

			Unloaded += delegate(object sender, RoutedEventArgs args) {
				// Reads DataContext when the screen unloads, not the constructor argument, so
				// whatever context is set then is disposed if it is IDisposable.
				var d = this.DataContext as IDisposable;
				if (d != null) {
					d.Dispose();
				}
			};
		}

		private void CanDragItem( object sender, CanDragThisItemEventArgs args ) {
			// The item's data under the "DragDropItemsControl" key is what the view model judges.
			args.CanDrag = PreferredRoutineScreenViewModel.CanDrag( args.Item.GetData( "DragDropItemsControl" ) );
			// Handled is set so the drag-drop control uses this answer.
			args.Handled = true;
		}

		private void CanDropHere( object sender, CanDropHereEventArgs args ) {
			// The items being dragged and the target index together decide whether a drop is
			// allowed.
			args.CanDrop =  PreferredRoutineScreenViewModel.CanDrop( args.Items, args.Index );
			args.Handled = true;
		}
	}
}
