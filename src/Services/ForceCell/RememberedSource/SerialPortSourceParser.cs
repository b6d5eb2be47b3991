/*
 * Handles remembered sources whose identifier starts with "Serial:", taking the port name from
 * after the colon. CreateDataSource opens a serial port source wrapped for logging. IsSourceValid
 * accepts only port names starting with "COM".
 */
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.SerialPort;
using System;

namespace Galroza.Services.ForceCell.RememberedSource
{
    public class SerialPortSourceParser : RememberedSourceParserBase
    {
        public SerialPortSourceParser(Func<string, (HardwarePiece hardwarePiece, HardwareFormat hardwareFormat)> parserFunc) : base(parserFunc)
        {
        }

        private static string ParseDeviceArgument(string devicePart)
        {
            // Returns the segment between the first and second colon, so "Serial:COM4" gives
            // "COM4". It throws when there is no colon.
            return devicePart.Split(':')[1];
        }

        /// <summary>
        /// Returns (false, null) for other identifiers so callers can try another source type.
        /// </summary>
        public static (bool isSerialReadWriteSource, IDataReadWriteSource source) CreateDataSource(string deviceArgument)
        {
            if (IsRemembered(deviceArgument))
            {
                return (true, LoggingDataReadWriteSource.Wrap(new SerialPortDataSource(ParseDeviceArgument(deviceArgument))));
            }

            return (false, null);
        }

        /// <summary>
        /// A case-sensitive prefix test, so "serial:COM4" is not recognized.
        /// </summary>
        public static bool IsRemembered(string rememberedPortName)
        {
            return rememberedPortName.StartsWith("Serial:");
        }

        public override bool IsSourceValid(string rememberedSource)
        {
            return ParseDeviceArgument(GetDeviceIdentifierPart(rememberedSource)).StartsWith("COM");
        }
    }
}
