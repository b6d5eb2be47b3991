/*
 * Observable list of PipAdjustableProperty entries, the value type of the container's attached
 * adjustment properties.
 */
using System.Collections.ObjectModel;

namespace Galroza.Controls
{
    public class AdjustablePropertyCollection : ObservableCollection<PipAdjustableProperty>
    {

    }
}
