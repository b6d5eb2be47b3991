// Stands in for Centvrio.Emoji: named Unicode emoji, grouped by category, as UnicodeString values.

using System.Linq;

namespace Centvrio.Emoji
{
    public sealed class UnicodeString
    {
        private readonly string _value;

        public UnicodeString(params int[] codePoints)
        {
            _value = string.Concat(codePoints.Select(char.ConvertFromUtf32));
        }

        public override string ToString()
        {
            return _value;
        }

        public static implicit operator string(UnicodeString unicodeString)
        {
            return unicodeString?._value;
        }
    }

    public static class FacePositive
    {
        public static UnicodeString Grinning => new UnicodeString(0x1F600);

        public static UnicodeString GrinningSmilingEyes => new UnicodeString(0x1F601);

        public static UnicodeString TearsOfJoy => new UnicodeString(0x1F602);
    }

    public static class AnimalMammal
    {
        public static UnicodeString UnicornFace => new UnicodeString(0x1F984);
    }

    public static class Body
    {
        public static UnicodeString SignOfHorns => new UnicodeString(0x1F918);

        public static UnicodeString ThumbsUp => new UnicodeString(0x1F44D);

        public static UnicodeString OncomingFist => new UnicodeString(0x1F44A);

        public static UnicodeString FlexedBiceps => new UnicodeString(0x1F4AA);
    }

    public static class SkyAndWeather
    {
        public static UnicodeString Fire => new UnicodeString(0x1F525);
    }

    public static class Drink
    {
        public static UnicodeString BottleWithPoppingCork => new UnicodeString(0x1F37E);
    }

    public static class Event
    {
        public static UnicodeString PartyPopper => new UnicodeString(0x1F389);
    }
}
