/*
 * Database schema version, a const that callers compile in directly.
 */
namespace Galroza.Data
{
    public static class DatabaseConstants
    {
        public const int SchemaVersion = 19;
    }
}
