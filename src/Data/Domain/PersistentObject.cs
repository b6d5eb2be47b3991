using System;

namespace Galroza.Data.Domain {
    /// <summary>
    /// Base for persistent domain objects.
    /// </summary>
    public abstract class PersistentObject<T>
    {
        private T _id;
        public virtual T Id
        {
            get => _id;
            set => _id = value;
        }

        /// <summary> Returns true if this object is new and has not been saved/reloaded yet. </summary>
        public virtual bool IsTransient() => Equals(default(T), _id);

        public override bool Equals(object obj)
        {
            if (!(obj is PersistentObject<T> other))
                return false;

            // Handle the case of comparing new (transient) objects.
            if (IsTransient() || other.IsTransient())
                return GetType() == other.GetType() && GetHashCode() == other.GetHashCode();

            return Id.Equals(other.Id);
        }

        /// <summary>
        /// The hash changes when an Id is assigned, so an object added to a hash set before saving
        /// is not found afterwards. Example: "PinAuth#7".
        /// </summary>
        public override int GetHashCode()
        {
            return IsTransient()
                ? base.GetHashCode()
                : (GetType().Name + "#" + Id).GetHashCode();
        }
    }
}
