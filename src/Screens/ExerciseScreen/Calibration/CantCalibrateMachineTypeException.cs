/*
 * Exception for a machine type with no known calibration procedure; it keeps the type and puts it
 * in the message.
 */
using System;
using Galroza.Model;

namespace Galroza.Screens.ExerciseScreen.Calibration
{
    internal class CantCalibrateThisMachineTypeException : Exception
    {
        public CantCalibrateThisMachineTypeException(MachineType machineType) : base(MessageFromType(machineType))
        {
            MachineType = machineType;
        }

        public MachineType MachineType { get; }

        /// <summary>
        /// Static because it runs inside the base constructor call, before the instance exists.
        /// </summary>
        static string MessageFromType(MachineType machineType)
        {
            return $"The software does not know how to calibrate a {machineType} yet.";
        }
    }
}
