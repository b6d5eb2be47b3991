/*
 * Identifies a hardware category by its HardwarePiece value, so keys can be compared, hashed and
 * persisted. Name and PersistenceId are both the enum's string form, so two keys built from the
 * same piece compare equal and hash alike.
 */
using System;
using Galroza.Services.OperationsNotification.Interfaces;

namespace Galroza.Services.ForceCell
{
    public class HardwareCategoryKey : ICategoryKey, IEquatable<HardwareCategoryKey>
    {
        public HardwarePiece HwPiece { get; }

        public HardwareCategoryKey(HardwarePiece hwPiece)
        {
            HwPiece = hwPiece;
            Name = HwPiece.ToString();
            PersistenceId = HwPiece.ToString();
        }

        public string Name { get; }
        public string PersistenceId { get; }

        public bool Equals(HardwareCategoryKey other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            return HwPiece == other.HwPiece && Name == other.Name && PersistenceId == other.PersistenceId;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type, so an instance of a derived type never equals a
            // base instance, even with the same piece.
            if (obj.GetType() != GetType()) return false;
            return Equals((HardwareCategoryKey)obj);
        }

        public override int GetHashCode()
        {
            // Mixes the three values using the 397 multiplier. It hashes exactly the fields that
            // Equals compares, so equal keys always share a hash.
            return (((int)HwPiece * 397) ^ (Name != null ? Name.GetHashCode() : 0)) * 397 ^ (PersistenceId != null ? PersistenceId.GetHashCode() : 0);
        }
    }
}
