/*
 * Turns an exercise set's rep-scheme text, or a display label, into a movement mode bound to the
 * shared view model. GetMovementMode offers the scheme to the automatic, manual and static parsers
 * in that order and returns the first non-null result. If no parser accepts the scheme, it returns
 * a new automatic mode.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Galroza.Data.Domain;
using Galroza.Screens.ExerciseScreen.MovementMode.Automatic;
using Galroza.Screens.ExerciseScreen.MovementMode.Manual;
using Galroza.Screens.ExerciseScreen.MovementMode.Static;

namespace Galroza.Screens.ExerciseScreen.MovementMode;

public class MovementModeFactory
{
    private readonly IMovementModeCompatible _viewModel;
    private readonly IEnumerable<MovementModeBuilder> _builders;

    public MovementModeFactory(IMovementModeCompatible viewModel)
    {
        _viewModel = viewModel;
        _builders = new MovementModeBuilder[]
        {
            AutomaticMode.Parse, ManualMode.Parse, StaticMode.Parse
        };
    }

    internal IMovementMode GetMovementMode(ExerciseSet set, ExerciseSet previousSet)
    {
        // A missing set falls back to the previous set's scheme, and if both are missing the
        // parsers get an empty string rather than null.
        var repScheme = set?.RepScheme ?? previousSet?.RepScheme ?? "";

        foreach (var builder in _builders)
        {
            var mode = builder(repScheme, _viewModel);
            if (mode != null)
            {
                return mode;
            }
        }

        return CreateDefaultMovementMode();
    }

    private IMovementMode CreateDefaultMovementMode()
    {
        return new AutomaticMode(_viewModel);
    }

    public IMovementMode CreateMovementMode(string s)
    {
        // An unrecognised label yields null, unlike GetMovementMode, which never returns null.
        return s switch
        {
            "Automatic" => new AutomaticMode(_viewModel),
            ManualMode.ModeLabel => new ManualMode(_viewModel),
            "Static" => new StaticMode(_viewModel),
            _ => null
        };
    }
}
