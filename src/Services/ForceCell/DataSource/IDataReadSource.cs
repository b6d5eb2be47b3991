/*
 * Readable source exposing readiness and pending-data flags, with chunked text reads.
 */
using System;

namespace Galroza.Services.ForceCell.DataSource
{
    public interface IDataReadSource : IDataSource, IDisposable
    {
        bool HasData { get; }
        bool IsReady { get; }
        string ReadChunk();
    }
}
