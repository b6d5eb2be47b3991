/*
 * Formats an exercise protocol and its numeric parameter as display text, either with the
 * protocol's label or as the parameter alone.
 */
using System;
using Galroza.Data.Domain;

namespace Galroza.Data
{
    public static class DataUtils
    {
        /// <summary>
        /// Describes a protocol and its parameter, e.g. "Inroad 40%", "Countdown 1:30", "Time Trial 500", "Reps 10".
        /// </summary>
        public static string BuildProtocolLine(IProtocolLine line)
        {
            // The four parameterised protocols get the label, a space and the short form, e.g.
            // Countdown with 90 gives the label then "1:30". Any other protocol shows only its
            // enum name, with no parameter.
            switch (line.Protocol)
            {
                case ProtocolType.Inroad:
                case ProtocolType.Countdown:
                case ProtocolType.TimeTrial:
                case ProtocolType.Reps:
                    return $"{line.Protocol.ToLabel()} {BuildShortProtocolLine(line)}";
                default:
                    return line.Protocol.ToString();
            }
        }

        /// <summary>
        /// The protocol's parameter alone, e.g. "40%", "1:30", "500", "10".
        /// </summary>
        public static string BuildShortProtocolLine(IProtocolLine line)
        {
            switch (line.Protocol)
            {
                case ProtocolType.Inroad:
                    return $"{line.ProtocolParameter}%";
                case ProtocolType.Countdown:
                    // The parameter is seconds: 90 gives "1:30" and 605 gives "10:05". Hours are
                    // not shown, so 3700 seconds gives "1:40".
                    return TimeSpan.FromSeconds(line.ProtocolParameter).ToString(@"m\:ss");
                case ProtocolType.TimeTrial:
                case ProtocolType.Reps:
                    return line.ProtocolParameter.ToString();
                default:
                    return line.Protocol.ToString();
            }
        }
    }
}
