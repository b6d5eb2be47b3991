/*
 * Carries the outcome of one hardware search: whether a device was found, the device object, its
 * port, the source pair it was probed on, the data source, the status and any failure exception.
 * Because the constructor is internal, only this assembly, for example the factory, can create
 * instances.
 */
using System;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Util.Arguments;
using Galroza.Model;

namespace Galroza.Services.ForceCell
{
    public class HardwareFindResult<TDeviceCommunication> where TDeviceCommunication : IReaderIdentifier
    {
        internal HardwareFindResult()
        {
        }

        public bool Found { get; set; }
        public TDeviceCommunication Hardware { get; set; }
        public string PortName { get; set; }

        public HardwareConnectorSourcePair HardwareConnectorSourcePair { get; set; }

        public ConnectivityAttemptStatus Status { get; set; }

        public Exception FailureReason { get; set; }

        public IDataReadWriteSource DataSource { get; set; }

        public HardwareRevision DetermineHardwareRevision(bool moCoEnabled)
        {
            // A null Hardware or any non-force-cell device, such as a motor controller, yields
            // NotApplicable.
            if (!(Hardware is IForceCellReader)) return HardwareRevision.NotApplicable;

            // The flag takes precedence over the reader identifier.
            if (moCoEnabled) return HardwareRevision.Scx11;

            // This is a substring test. Any identifier containing Level3 is Level3, and every
            // other force cell reader, including the simulated one reporting RNG, counts as
            // Laurel.
            return ((IForceCellReader) Hardware).ReaderIdentifier.Contains("Level3")
                ? HardwareRevision.Level3
                : HardwareRevision.Laurel;
        }

    }
}
