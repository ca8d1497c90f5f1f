/*
 * Holds a car's identity as an immutable value whose equality and hash rest only on an ordinal
 * comparison of its key. Two instances with the same key but different codes, names or catalog
 * flags therefore count as the same car. The constructor checks the key's alphabet before any
 * property is set, so an invalid key never produces an instance.
 */
using System;

namespace SyvoNor.Core
{
    /// <summary>Shared identity of a car, independent of the game memory address that reports it.</summary>
    public sealed class CarIdentity : IEquatable<CarIdentity>
    {
        public CarIdentity(string key, int carCode, string name, string maker, CarCategory category, bool inCatalog)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("A car key is required.", nameof(key));
            }
            // Each character must be a lowercase ASCII letter, a digit or a hyphen. For example
            // "car-12" passes, while "Car-12" fails on 'C'.
            foreach (char c in key)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-'))
                {
                    throw new ArgumentException("Car keys use [a-z0-9-] only: " + key, nameof(key));
                }
            }
            Key = key;
            CarCode = carCode;
            // Null name and maker are stored as empty strings, so readers of these properties
            // never see null.
            Name = name ?? "";
            Maker = maker ?? "";
            Category = category;
            InCatalog = inCatalog;
        }

        public string Key { get; }
        public int CarCode { get; }
        public string Name { get; }
        public string Maker { get; }
        public CarCategory Category { get; }
        public bool InCatalog { get; }

        public bool Equals(CarIdentity other)
        {
            // Key is the whole identity.
            return other != null && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as CarIdentity);
        /// <summary>
        /// Uses the same ordinal comparer as Equals, so equal keys always hash alike in
        /// dictionaries and sets.
        /// </summary>
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Key);
        public override string ToString() => Key;

        /// <summary>Used when no car is known.</summary>
        public static readonly CarIdentity Unknown = new CarIdentity("car-unknown", -1, "Unknown car", "", CarCategory.Unknown, inCatalog: false);
    }
}
