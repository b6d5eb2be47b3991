/*
 * Value holding a client's name and gender plus an optional birth date and height, each set once
 * through the primary constructor and exposed as get-only.
 */
using System;

namespace Galroza.Internal;

internal struct ClientDetails(
    string firstName,
    string lastName,
    string gender,
    DateTime? birthDate,
    int? height)
{
    internal string FirstName { get; } = firstName;

    internal string LastName { get; } = lastName;

    internal string Gender { get; } = gender;

    internal DateTime? BirthDate { get; } = birthDate;

    internal int? Height { get; } = height;
}
