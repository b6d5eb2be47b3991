/*
 * A payload-free Prism pub/sub event signalling that an exercise set was saved.
 */
using Prism.Events;

namespace Galroza.Data.Events
{
    public class ExerciseSetSaved : PubSubEvent
    {
    }
}
