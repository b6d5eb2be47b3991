/*
 * A new random GUID as hyphenated text, 36 characters long.
 */
using System;

namespace Galroza.Util
{
    public static class GuidUtil
    {
        public static string CreateGuid() => Guid.NewGuid().ToString();
    }
}
