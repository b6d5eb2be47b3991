/*
 * Parses remembered source strings shaped as an identifier, a '|' and a remainder. The identifier
 * becomes the device part of a HardwareConnectorSourcePair. The remainder goes to the injected
 * parser function, which returns the hardware piece and format. Subclasses decide which
 * identifiers are valid.
 */
using System;

namespace Galroza.Services.ForceCell.RememberedSource
{
    public abstract class RememberedSourceParserBase : IRememberedSourceParser
    {
        private readonly Func<string, (HardwarePiece hardwarePiece, HardwareFormat hardwareFormat)> _parserFunc;

        protected RememberedSourceParserBase(Func<string, (HardwarePiece hardwarePiece, HardwareFormat hardwareFormat)> parserFunc)
        {
            _parserFunc = parserFunc;
        }

        public abstract bool IsSourceValid(string rememberedSource);

        HardwareConnectorSourcePair IRememberedSourceParser.ParseRememberedSource(string rememberedSource)
        {
            // A split count of 2 keeps any later '|' in the remainder, so "Serial:COM3|A|B" passes
            // "A|B". A string with no '|' has no element [1] and throws IndexOutOfRangeException.
            var endPart = rememberedSource.Split(new[] {'|'},2)[1];

            var hardwareTypes = _parserFunc(endPart);
            var (hardwarePiece, hardwareFormat) = hardwareTypes;

            return new HardwareConnectorSourcePair(GetDeviceIdentifierPart(rememberedSource), hardwarePiece, hardwareFormat);
        }

        /// <summary>
        /// Returns the text before the first '|', or the whole string when it has none.
        /// </summary>
        protected static string GetDeviceIdentifierPart(string rememberedSource)
        {
            return rememberedSource.Split(new[] { '|' }, 2)[0];
        }
    }
}
