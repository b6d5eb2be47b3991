/*
 * Describes how the machine is set for an exercise: the pulley in use plus the seat back, seat
 * bottom, cross arm and stability bar positions. The constructor stores these and then builds
 * MachineSetupDescription once, as (label, value) text pairs whose selection depends on the
 * pulley. The inputs are get-only, so that list never goes stale. Two more flags are derived from
 * the pulley alone.
 */
using System.Collections.Generic;
using Galroza.Model;

namespace Galroza.Data.Domain
{
    public class OmniConfiguration : IMachineConfiguration
    {
        internal Pulley PulleyUsed { get; }
        SeatBackPosition SeatBackPosition { get; }
        SeatBottomPosition SeatBottomPosition { get; }
        CrossArmsPosition CrossArmsPosition { get; }
        StabilityBarPosition StabilityBarPosition { get; }

        /// <summary>
        /// MachineSetupDescription must be built last, because the builder reads every position
        /// assigned above it.
        /// </summary>
        internal OmniConfiguration(Pulley pulleyUsed, SeatBackPosition seatBackPosition, SeatBottomPosition seatBottomPosition, CrossArmsPosition crossArmsPosition, StabilityBarPosition stabilityBarPosition)
        {
            PulleyUsed = pulleyUsed;
            SeatBackPosition = seatBackPosition;
            SeatBottomPosition = seatBottomPosition;
            CrossArmsPosition = crossArmsPosition;
            StabilityBarPosition = stabilityBarPosition;
            MachineSetupDescription = BuildMachineSetupDescription();
        }

        /// <summary>
        /// Chest and Tower always list their parts, even ones that would read "Not Used". The
        /// platform pulleys list only parts that are not NotUsed, and any other pulley yields null
        /// rather than an empty list. For example, Platform with seat back NotUsed, seat bottom
        /// Flat and stability bar Engaged gives [("Seat Bottom","Flat"), ("Stability
        /// Bar","Engaged")].
        /// </summary>
        private List<(string, string)> BuildMachineSetupDescription()
        {
            switch (PulleyUsed)
            {
                // The stability bar is never listed for the Chest pulley.
                case Pulley.Chest:
                    return new List<(string, string)>
                    {
                        ("Cross Arms", CrossArmsString(CrossArmsPosition)),
                        ("Seat Back", SeatBackString(SeatBackPosition)),
                        ("Seat Bottom", SeatBottomString(SeatBottomPosition)),
                    };
                case Pulley.Tower:
                    return new List<(string, string)>
                    {
                        ("Seat Back", SeatBackString(SeatBackPosition)),
                        ("Seat Bottom", SeatBottomString(SeatBottomPosition)),
                    };
                case Pulley.Platform:
                // The rowing attachment shares the Platform listing, but the two differ in
                // IsMetronomeHorizontal and ReverseNumbers.
                case Pulley.PlatformWithRowingAttachment:
                    var strings = new List<(string, string)>();
                    if (SeatBackPosition != SeatBackPosition.NotUsed) strings.Add(("Seat Back", SeatBackString(SeatBackPosition)));
                    if (SeatBottomPosition != SeatBottomPosition.NotUsed) strings.Add(("Seat Bottom", SeatBottomString(SeatBottomPosition)));

                    if (StabilityBarPosition != StabilityBarPosition.NotUsed) strings.Add(("Stability Bar", StabilityBarPositionString(StabilityBarPosition)));
                    return strings;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only PutAway and Engaged have their own text; every other value falls to the catch-all.
        /// </summary>
        private static string StabilityBarPositionString(StabilityBarPosition stabilityBarPosition)
        {
            return stabilityBarPosition switch
            {
                StabilityBarPosition.PutAway => "Put Away",
                StabilityBarPosition.Engaged => "Engaged",
                _ => "Doesn't matter",
            };
        }

        private static string CrossArmsString(CrossArmsPosition crossArmsPosition)
        {
            return crossArmsPosition switch
            {
                CrossArmsPosition.Lower => "Lower Position",
                CrossArmsPosition.Horizontal => "Horizontal Position",
                CrossArmsPosition.Upper => "Upper Position",
                _ => "Not Used",
            };
        }

        /// <summary>
        /// FlatOrAngledUp has its own combined wording; unmatched values, NotUsed included, read
        /// "Not Used".
        /// </summary>
        private static string SeatBottomString(SeatBottomPosition seatBottomPosition)
        {
            return seatBottomPosition switch
            {
                SeatBottomPosition.Flat => "Flat",
                SeatBottomPosition.AngledUp => "Angled Up",
                SeatBottomPosition.FoldedDown => "Folded Down",
                SeatBottomPosition.FlatOrAngledUp => "Flat or Angled Up",
                _ => "Not Used",
            };
        }

        public List<(string, string)> MachineSetupDescription { get; }

        /// <summary>
        /// True for Chest and PlatformWithRowingAttachment only.
        /// </summary>
        public bool IsMetronomeHorizontal => PulleyUsed == Pulley.Chest || PulleyUsed == Pulley.PlatformWithRowingAttachment;
        /// <summary>
        /// True for Chest and Platform only, so the two platform pulleys give opposite results
        /// here.
        /// </summary>
        public bool ReverseNumbers => PulleyUsed == Pulley.Chest || PulleyUsed == Pulley.Platform;

        /// <summary>
        /// WhateverIsComfortable is shown as the choice between the two named positions.
        /// </summary>
        private static string SeatBackString(SeatBackPosition sbp)
        {
            return sbp switch
            {
                SeatBackPosition.Reclined => "Reclined",
                SeatBackPosition.Forward => "Forward",
                SeatBackPosition.WhateverIsComfortable => "Reclined or Forward",
                _ => "Not Used"
            };
        }
    }
}
