/*
 * Turns an integer speed given in tenths of a percent into display text: negatives become dashes
 * and zero becomes Static.
 */
namespace Galroza.Data.Extensions
{
    public static class IntExtensions
    {
        public static string ToDisplayedSpeed(this int speed)
        {
            if (speed < 0)
            {
                return "---";
            }

            if (speed == 0)
            {
                return "Static";
            }

            // Divides by 10 and rounds to a whole percent, e.g. 250 gives 25% and 1000 gives 100%.
            return $"{speed / 10d:F0}%";
        }

    }
}
