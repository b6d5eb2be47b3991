/*
 * Describes how to set up the Alpha machine. The constructor stores the chosen seat back position
 * and then builds a one-row name/value list that turns that position into display text. The
 * metronome is always horizontal. ReverseNumbers has no setter and is never assigned, so it is
 * always false.
 */
using System.Collections.Generic;

namespace Galroza.Data.Domain
{
    public class AlphaConfiguration : IMachineConfiguration
    {
        private AlphaSeatBackPosition SeatBackPosition { get; }

        public bool IsMetronomeHorizontal { get; } = true;

        public AlphaConfiguration(AlphaSeatBackPosition seatBackPosition = AlphaSeatBackPosition.WhateverIsPreferred)
        {
            SeatBackPosition = seatBackPosition;
            // This must run after SeatBackPosition is assigned, because the builder reads it. The
            // property has no setter, so it keeps the list built here.
            MachineSetupDescription = BuildMachineSetupDescription();
        }

        private List<(string deviceSettingName, string deviceSettingValue)> BuildMachineSetupDescription()
        {
            return new List<(string deviceSettingName, string deviceSettingValue)>
            {
                ("Seat Back", SeatBackPositionString(SeatBackPosition))
            };
        }

        public List<(string, string)> MachineSetupDescription { get; }

        public bool ReverseNumbers { get; }

        private static string SeatBackPositionString(AlphaSeatBackPosition sbp)
        {
            string result;
            switch (sbp)
            {
                case AlphaSeatBackPosition.LeanedBack:
                    result = "Reclined Position";
                    break;
                case AlphaSeatBackPosition.Middle:
                    result = "Middle Position";
                    break;
                case AlphaSeatBackPosition.Upright:
                    result = "Inclined Position";
                    break;
                // Values other than the three listed, including the constructor's default, fall
                // through to this text.
                default:
                    result = "Whatever is Comfortable";
                    break;
            }

            return result;
        }
    }
}
