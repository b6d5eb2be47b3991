/*
 * Default protocol parts: regular and ghost car force and output, and concentric and eccentric
 * highlights and inroad.
 */
namespace Galroza.Screens.ExerciseScreen.Protocol {
    public enum DefaultProtocolPart {
        GhostCarForce,
        RegularForce,
        GhostCarOutput,
        RegularOutput,
        ConcentricHighlights,
        EccentricHighlights,
        ConcentricInroad,
        EccentricInroad
    }
}
