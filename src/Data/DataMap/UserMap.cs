/*
 * Maps the stored user columns; CloudId, TokenCode, Deleted and the sync dates get no column here.
 */
using Galroza.Data.Domain;
using FluentNHibernate.Mapping;

namespace Galroza.Data.DataMap
{
    public class UserMap : ClassMap<User>
    {
        public UserMap()
        {
            Id(x => x.Id).GeneratedBy.Native();
            // ModifyDate acts as the version column for optimistic concurrency checks.
            Version(x => x.ModifyDate);
            Map(x => x.CreateDate);
            Map(x => x.ClientId).Length(255);
            Map(x => x.FirstName).Length(255);
            Map(x => x.LastName).Length(255);
            Map(x => x.Gender).Length(1);
            Map(x => x.Waiver);
            Map(x => x.Height);
            Map(x => x.BirthDate);
        }
    }
}
