/*
 * Carries a dragged data object through a routed event; dragging is allowed unless a handler sets
 * CanDrag to false.
 */
using System.Windows;

namespace Galroza.UI.DragDrop
{
	public class CanDragThisItemEventArgs : RoutedEventArgs
	{
		public IDataObject Item { get; }

		public bool CanDrag { get; set; }
		public CanDragThisItemEventArgs(IDataObject item) : base(DragDropHelper.CanDragThisItemEvent)
		{
			Item = item;
			CanDrag = true;
		}
	}
}
