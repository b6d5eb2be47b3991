/*
 * Maps each stored PIN, capped at 15 characters, to exactly one user.
 */
using Galroza.Data.Domain;
using FluentNHibernate.Mapping;

namespace Galroza.Data.DataMap
{
    public class PinAuthMap : ClassMap<PinAuth>
    {
        public PinAuthMap()
        {
            Id(x => x.Id).GeneratedBy.Native();
            Map(x => x.Pin).Length(15);

            // Unique permits at most one PIN row per user.
            References(x => x.User)
                .Column("User")
                .Not.Nullable()
                .Unique()
                .Cascade.None();
        }
    }
}
