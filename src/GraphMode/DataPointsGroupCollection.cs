/*
 * Observable list of DataPointsGroup items that adds no members of its own.
 */
using System.Collections.ObjectModel;

namespace Galroza.GraphMode
{
    public class DataPointsGroupCollection : ObservableCollection<DataPointsGroup>
    {
    }
}
