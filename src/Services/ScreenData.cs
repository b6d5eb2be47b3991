/*
 * Takes a snapshot of one exercise set for the summary screen. The constructor copies the values
 * shown into read-only properties and reads a missing concentric or eccentric maximum as 0. It
 * computes the two inroad strings from the set through MaxCalculationLogic and keeps the original
 * set in RawExercise.
 */
using System;
using Galroza.Data.Domain;
using Galroza.Model;
using Prism.Mvvm;

namespace Galroza.Services
{
    public class SummaryScreenExerciseData : BindableBase
    {
        public SummaryScreenExerciseData(ExerciseSet exerciseSet)
        {
            RawExercise = exerciseSet;
            // A set whose ConcentricMax is null shows 0 here, not an empty value.
            ConcentricMax = exerciseSet.ConcentricMax ?? 0;
            EccentricMax = exerciseSet.EccentricMax ?? 0;
            Output = exerciseSet.Output;
            Protocol = exerciseSet.Protocol;
            ProtocolParameter = exerciseSet.ProtocolParameter;
            Date = exerciseSet.ExerciseDate;
            ElapsedSeconds = exerciseSet.ElapsedSeconds;
            Intensity = exerciseSet.Intensity;
            MachineName = exerciseSet.MachineName;
            // The tuple gives the concentric inroad first and the eccentric second, already
            // formatted as strings for display.
            var (concentricInroad, eccentricInroad) =
                Galroza.Data.Extensions.MaxCalculationLogic.CalculateInroadsForSet(exerciseSet);
            ConcentricInroad = concentricInroad;
            EccentricInroad = eccentricInroad;
        }

        public double ConcentricMax { get; }
        public double EccentricMax { get; }
        public double Output { get; }
        public DateTime Date { get; }
        public double ElapsedSeconds { get; }
        public int ProtocolParameter { get; }
        public double Intensity { get; }
        public ExerciseSet RawExercise { get; }
        public ProtocolType Protocol { get; }
        public string MachineName { get; }
        public string ConcentricInroad { get; }
        public string EccentricInroad { get; }
    }
}
