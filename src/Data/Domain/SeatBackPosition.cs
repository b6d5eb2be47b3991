/*
 * Seat back positions with explicit numbers, so reordering the members keeps their values.
 */
namespace Galroza.Data.Domain
{
    internal enum SeatBackPosition
    {
        Reclined = 0, Forward = 1, WhateverIsComfortable = 2, NotUsed = 3
    }
}
