/*
 * Chooses the parser or data source that fits a remembered source string. GetParser walks the
 * parsers in array order and returns the first one whose type, prefix check and IsSourceValid all
 * agree, or null. The static helpers build the standard Bluetooth and serial parsers and create a
 * data source by trying serial first, then Bluetooth.
 */
using System;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.RememberedSource;
using Galroza.Services.ForceCell.Bluetooth;

namespace Galroza.Services.ForceCell.RememberedSource
{
    public class SourceParserFinderService
    {
        private readonly IRememberedSourceParser[] _parsers;

        public SourceParserFinderService(IRememberedSourceParser[] parsers)
        {
            _parsers = parsers;
        }

        public IRememberedSourceParser GetParser(string rememberedSource)
        {
            foreach (IRememberedSourceParser parser in _parsers)
            {
                // A parser must both be of the matching type and accept the string, so a serial
                // parser never claims a Bluetooth-prefixed source. Parsers of any other type never
                // match.
                if(parser is SerialPortSourceParser && SerialPortSourceParser.IsRemembered(rememberedSource) && parser.IsSourceValid(rememberedSource))
                {
                    return parser;
                }
                if(parser is BluetoothSourceParser && BluetoothSourceParser.IsRemembered(rememberedSource) && parser.IsSourceValid(rememberedSource))
                {
                    return parser;
                }
            }

            return null;
        }

        /// <summary>
        /// Bluetooth is checked first, which matters only when a string passes both types' prefix
        /// and validity checks.
        /// </summary>
        internal static IRememberedSourceParser DetermineRememberedSourceParser(string rememberedSourceName, Func<string, (HardwarePiece hardwarePiece, HardwareFormat hardwareFormat)> parserFunc)
        {
            var finder = new SourceParserFinderService(new IRememberedSourceParser[]
            {
                new BluetoothSourceParser(parserFunc),
                new SerialPortSourceParser(parserFunc),
            });

            return finder.GetParser(rememberedSourceName);
        }

        /// <summary>
        /// Returns null when neither type recognizes the identifier.
        /// </summary>
        internal static IDataReadWriteSource CreateDataSource(string deviceIdentifier)
        {
            var (didParse, source) = SerialPortSourceParser.CreateDataSource(deviceIdentifier);
            if (didParse)
            {
                return source;
            }
            (didParse, source) = BluetoothSourceParser.CreateDataSource(deviceIdentifier);
            if (didParse)
            {
                return source;
            }

            return null;
        }
    }
}
