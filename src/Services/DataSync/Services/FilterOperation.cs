/*
 * Filter comparisons, each tagged with the string that is sent for it.
 */
using Google.Apis.Util;

namespace Galroza.Services.DataSync.Services
{
    public enum FilterOperation
    {
        [StringValue("eq")]
        Eq,
        [StringValue("gte")]
        GreaterThanOrEqual
    }
}
