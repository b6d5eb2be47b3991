/*
 * Makes a ListView behave as a single-selection list whose selected item can be cleared by
 * clicking it again. Setting Enabled to true puts the list into Multiple mode and hooks
 * SelectionChanged; each time items are added, every other selected item is removed so at most one
 * stays selected. After every selection change, an attached Command, if set, runs with the
 * remaining selected item as its parameter when SelectionAsCommandParameter is true, or with null
 * otherwise.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galroza.Behaviors
{
	public class ListViewDeselectBehavior
	{
		public static readonly DependencyProperty EnabledProperty =
			DependencyProperty.RegisterAttached("Enabled", typeof(bool),
			typeof(ListViewDeselectBehavior), new UIPropertyMetadata(false, OnEnabledChanged));

		public static readonly DependencyProperty CommandProperty =
			DependencyProperty.RegisterAttached("Command", typeof(ICommand),
			typeof(ListViewDeselectBehavior), new PropertyMetadata(null));
		
		public static readonly DependencyProperty SelectionAsCommandParameterProperty =
			DependencyProperty.RegisterAttached("SelectionAsCommandParameter", typeof(bool),
			typeof(ListViewDeselectBehavior), new PropertyMetadata(false));

		
		#region Getters and Setters

		public static bool GetEnabled(DependencyObject obj)
		{
			return (bool)obj.GetValue(EnabledProperty);
		}
		public static void SetEnabled(DependencyObject obj, bool value)
		{
			obj.SetValue(EnabledProperty, value);
		}

		public static void SetCommand(DependencyObject element, ICommand value)
		{
			element.SetValue(CommandProperty, value);
		}

		public static ICommand GetCommand(DependencyObject element)
		{
			return (ICommand)element.GetValue(CommandProperty);
		}



		public static void SetSelectionAsCommandParameter(DependencyObject element, bool value)
		{
			element.SetValue(SelectionAsCommandParameterProperty, value);
		}

		public static bool GetSelectionAsCommandParameter(DependencyObject element)
		{
			return (bool)element.GetValue(SelectionAsCommandParameterProperty);
		}

		#endregion

		#region OnEnabledChanged

		private static void OnEnabledChanged(DependencyObject dpo, DependencyPropertyChangedEventArgs e)
		{
			var lView = dpo as ListView;
			if (lView == null)
			{
				return;
			}
			
			if ((bool)e.NewValue == true)
			{
				// In Multiple mode a click on an already selected item unselects it, which gives
				// the deselect behavior; the trimming below keeps selection to one item.
				lView.SelectionMode = SelectionMode.Multiple;
				lView.SelectionChanged += OnSelectionChanged;
			}
			else
			{
				lView.SelectionChanged -= OnSelectionChanged;
			}
		}



		private static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var listView = (ListView)sender;
			// Trimming runs only on additions; a pure deselection leaves the list empty and still
			// goes on to the command.
			if (e.AddedItems.Count > 0)
			{
				ProcessSelectionSwitch(listView, e);
			}

			var cmd = GetCommand(listView);
			if (cmd == null)
			{
				return;
			}

			var useSelectionAsParameter = GetSelectionAsCommandParameter(listView);
			object selection = null;
			if (useSelectionAsParameter)
			{
				// After trimming, at most the newly added item remains, so index 0 is that item;
				// an empty selection passes null.
				selection = listView.SelectedItems.Count > 0 ? listView.SelectedItems[0] : null;
			}
			if (cmd.CanExecute(selection))
			{
				cmd.Execute(selection);
			}
		}





		/// <remarks>
		/// ListView selection here is ok to use because it is just configuring the binding behavior of the class, and doesn't match any business logic.  This code describes behavior.
		/// If this becomes untrue in the future, remove this behavior from the ListView, and instead use the MVVM technique of databinding to IsSelected of items in the collection
		/// </remarks>
		private static void ProcessSelectionSwitch(ListView listView, SelectionChangedEventArgs e)
		{
			// If several items arrive in one change, only the first is kept; for example, with A
			// selected, clicking B gives AddedItems [B] and SelectedItems {A, B}, so A is removed.
			var newSelectedItem = e.AddedItems[0];
			// Each Remove raises SelectionChanged, so the handler is detached to stop re-entry and
			// repeated command runs; finally reattaches it even if a removal throws.
			listView.SelectionChanged -= OnSelectionChanged;
			try
			{
				// Iterating a copy lets items be removed from SelectedItems inside the loop.
				foreach (var item in new ArrayList(listView.SelectedItems))
				{
					if (item != newSelectedItem)
					{
						listView.SelectedItems.Remove(item);
					}
				}
			}
			finally
			{
				listView.SelectionChanged += OnSelectionChanged;
			}
		}

		#endregion
	}
}
