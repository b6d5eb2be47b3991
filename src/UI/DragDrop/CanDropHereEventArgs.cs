/*
 * Carries a target item collection and insertion index through a routed event; dropping is allowed
 * unless a handler sets CanDrop to false.
 */
using System.Windows;
using System.Windows.Controls;

namespace Galroza.UI.DragDrop
{
	public class CanDropHereEventArgs : RoutedEventArgs
	{
		public ItemCollection Items { get; }
		public int Index { get; }

		public bool CanDrop { get; set; }
		public CanDropHereEventArgs(ItemCollection items, int index) : base(DragDropHelper.CanDropHereEvent)
		{
			Items = items;
			Index = index;
			CanDrop = true;
		}
	}
}
