/*
 * Wraps a value and a filter operation and formats them as one query string value, with an
 * extension method to build it inline.
 */
using Google.Apis.Util;

namespace Galroza.Services.DataSync.Services
{
    public class FilterableParameter<T>
    {
        public FilterableParameter(T value, FilterOperation operation)
        {
            Value = value;
            Operation = operation;
        }

        private FilterOperation Operation { get; }
        private T Value { get; }

        public override string ToString()
        {
            // Eq gives just the converted value. Any other operation gives the operation's enum
            // string value, a pipe, then the value, as in op|value.
            return Operation != FilterOperation.Eq
                ? $"{Utilities.GetEnumStringValue(Operation)}|{Utilities.ConvertToString(Value)}"
                : $"{Utilities.ConvertToString(Value)}";
        }
    }

    public static class FilterableExtensions
    {
        public static FilterableParameter<T> ToFilterableParameter<T>(this T value, FilterOperation op)
        {
            return new FilterableParameter<T>(value, op);
        }
    }
}
