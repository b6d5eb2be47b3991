/*
 * Immutable record that ties a data source identifier to the hardware piece and wire format
 * expected on it. The constructor takes source, piece, then format.
 */
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Util.Arguments;

namespace Galroza.Services.ForceCell
{
    public class HardwareConnectorSourcePair
    {
        public HardwareConnectorSourcePair(string dataSource, HardwarePiece hardwarePiece, HardwareFormat format)
        {
            DataSourceIdentifier = dataSource;
            Format = format;
            HardwarePiece = hardwarePiece;
        }

        public string DataSourceIdentifier { get; }
        public HardwareFormat Format { get; }

        public HardwarePiece HardwarePiece { get; }
    }
}
