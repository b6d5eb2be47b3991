/*
 * Optional start and end positions that also raise property-change notifications.
 */
using System.ComponentModel;

namespace Galroza.Data.Domain
{
    public interface IStartEndPosition : INotifyPropertyChanged
    {
        decimal? StartPosition { get; }
        decimal? EndPosition { get; }
    }
}
