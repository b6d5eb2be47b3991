/*
 * Data source that also accepts outgoing text through WriteData.
 */
using System;

namespace Galroza.Services.ForceCell.DataSource
{
    public interface IDataWriteSource : IDataSource, IDisposable
    {
        void WriteData(string data);
    }
}
