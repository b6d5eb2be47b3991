/*
 * Contract for adjusting a protocol parameter: small or large steps, formatting, and checking and
 * applying a string value.
 */
namespace Galroza.Screens.ExerciseScreen.Protocol {
    public interface IAdjustProtocolParameter {
        bool ShowLargeAdjustment { get; }
        int LargeAdjustment { get; }
        int SmallAdjustment { get; }
        string ComputedParameterLabel { get; }
        string FormattedParameter { get; }
        string FormatParameter(int parameter);
        bool CanAdjustParameter(string value);
        void AdjustParameter(string value);
    }
}
