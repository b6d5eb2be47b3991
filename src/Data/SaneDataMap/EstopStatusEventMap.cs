/*
 * Maps EstopStatusEvent to its table with FluentNHibernate; every mapped column is non-null and
 * ids come from a database sequence.
 */
using Galroza.Data.Domain;
using Galroza.Services.ForceCell.Model;
using FluentNHibernate.Mapping;

namespace Galroza.Data.SaneDataMap
{
    public class EstopStatusEventMap : ClassMap<EstopStatusEvent>
    {
        public EstopStatusEventMap()
        {
            // An Id of 0 marks a new, unsaved entity, so a save inserts it with the next sequence
            // value.
            Id(x => x.Id).GeneratedBy.Sequence("estopstatusevent_id").UnsavedValue(0);
            Map(x => x.CloudId).Not.Nullable();
            Map(x => x.MachineGuid).Not.Nullable();
            Map(x => x.DateCreated).Not.Nullable();
            Map(x => x.DateSynced).Not.Nullable();
            Map(x => x.Context).Not.Nullable();
            Map(x => x.Status).CustomType<EstopStatus>().Not.Nullable();
        }
    }
}
