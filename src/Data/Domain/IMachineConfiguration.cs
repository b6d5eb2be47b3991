/*
 * A machine's setup as an ordered list of string pairs, plus two display flags.
 */
using System.Collections.Generic;

namespace Galroza.Data.Domain
{
    public interface IMachineConfiguration
    {
        List<(string, string)> MachineSetupDescription { get; }
        bool IsMetronomeHorizontal { get; }
        bool ReverseNumbers { get; }
    }
}
