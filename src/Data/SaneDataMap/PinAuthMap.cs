/*
 * Maps PinAuth with a 15-character pin and a unique, required user reference, allowing one PinAuth
 * row per user.
 */
using Galroza.Data.Domain;
using FluentNHibernate.Mapping;

namespace Galroza.Data.SaneDataMap
{
    public class PinAuthMap : ClassMap<PinAuth>
    {
        public PinAuthMap()
        {
            Id(x => x.Id).GeneratedBy.Sequence("pinauth_id").UnsavedValue(0);
            Map(x => x.Pin).Length(15);
            References(x => x.User).Not.Nullable().Unique().Cascade.None();
        }
    }
}
