/*
 * Seat back positions, numbered 0 to 3 in declaration order.
 */
namespace Galroza.Data.Domain
{
    public enum AlphaSeatBackPosition
    {
        Upright, Middle, LeanedBack, WhateverIsPreferred
    }
}
