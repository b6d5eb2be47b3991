/*
 * Holds a named block of text content for an onboard sequence; both values are fixed at
 * construction.
 */
using Galroza.Services.ForceCell.Model;
using Galroza.Services.ForceCell.MotorController.EventStream;

namespace Galroza.Services.ForceCell.Scx11
{
    internal class OnboardSequence
    {
        internal OnboardSequence(string name, string contents)
        {
            Name = name;
            Content = contents;
        }

        internal string Name { get; }

        internal string Content { get; }
    }
}
