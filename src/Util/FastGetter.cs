using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Galroza.Util
{
    /// <summary>
    ///     Reads a property through a compiled delegate instead of reflection on every call.
    /// </summary>
    public class FastGetter
    {
        private readonly Func<object, object> _getter;

        public FastGetter(PropertyInfo propertyInfo)
        {
            var instance = Expression.Parameter(typeof(object), "instance");
            // Get throws when given null or an object that cannot be cast to the declaring type.
            var typedInstance = Expression.Convert(instance, propertyInfo.DeclaringType);
            // Value-typed properties are boxed, so one delegate shape serves every property.
            var value = Expression.Convert(Expression.Property(typedInstance, propertyInfo), typeof(object));
            // Compiling is the costly step and happens once per instance. Reuse the FastGetter
            // rather than making one for each read.
            _getter = Expression.Lambda<Func<object, object>>(value, instance).Compile();
        }

        public object Get(object instance) => _getter(instance);
    }
}
