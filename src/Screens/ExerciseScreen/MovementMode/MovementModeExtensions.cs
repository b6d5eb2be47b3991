/*
 * Picks one of four delegates by the mode's runtime type and returns its result. Automatic, static
 * and manual modes get the cast mode plus the argument, and any other mode gets only the argument.
 */
using System;
using Galroza.Screens.ExerciseScreen.MovementMode.Manual;
using Galroza.Screens.ExerciseScreen.MovementMode.Automatic;
using Galroza.Screens.ExerciseScreen.MovementMode.Static;

namespace Galroza.Screens.ExerciseScreen.MovementMode
{
    public static class MovementModeExtensions
    {
        public static TRet RepSchemeBasedFunc<TRet, TArg>(this IMovementMode mode, TArg arg,
            Func<AutomaticMode, TArg, TRet> automaticFunc,
            Func<StaticMode, TArg, TRet> staticFunc,
            Func<ManualMode, TArg, TRet> manualFunc,
            Func<TArg, TRet> defaultFunc)
        {
            // Type patterns never match null, so a null mode also reaches defaultFunc.
            return mode switch
            {
                AutomaticMode automatic => automaticFunc(automatic, arg),
                StaticMode @static => staticFunc(@static, arg),
                ManualMode manual => manualFunc(manual, arg),
                _ => defaultFunc(arg)
            };
        }
    }
}
