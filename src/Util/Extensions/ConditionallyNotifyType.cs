/*
 * ConditionallyNotifyOptions maps each named limit to a count and period.
 */
namespace Galroza.Util.Extensions
{
    public enum ConditionallyNotifyType
    {
        OnlyUpTo10TimesPerDayForever
    }
}
