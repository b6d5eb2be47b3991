/*
 * Turns a protocol into a routine line carrying only its type and current parameter value.
 */
using Galroza.Data.Domain;

namespace Galroza.Screens.ExerciseScreen.Protocol
{
	public static class ProtocolExtensions
	{
		public static IProtocolLine ToProtocolLine(this IProtocol protocol)
		{
			return new RoutineExercise
			{
				Protocol = protocol.Type,
				ProtocolParameter = protocol.ParameterValue
			};
		}
	}
}
