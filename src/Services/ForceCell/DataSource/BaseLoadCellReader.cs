/*
 * Abstract base for force readers that wraps one read/write data source, tags every log line with
 * the source's description, and forwards readiness and identity from it; subclasses supply Read.
 */
using System.Threading;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.LoadCell;

namespace Galroza.Services.ForceCell.DataSource
{
    internal abstract class BaseLoadCellReader : LoggerAwareBase, IForceReader
    {
        protected readonly IDataReadWriteSource DataSource;

        protected BaseLoadCellReader(IDataReadWriteSource dataSource, IJankLogger logger) : base(logger)
        {
            DataSource = dataSource;
            LogLinePrefix = $"[{DataSource.SourceDescription}]";
        }

        protected bool CanRead => DataSource.IsReady;

        public string SourceDescription => DataSource.SourceDescription;
        public string SourceIdentifier => DataSource.SourceIdentifier;

        public abstract LoadCellReadResult Read(CancellationToken token);
        public void Dispose()
        {
            // Disposing the reader disposes the wrapped source, so the reader owns it.
            DataSource.Dispose();
        }
    }
}
