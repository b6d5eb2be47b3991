/*
 * Maps User to its table for FluentNHibernate, with ids from the user_id sequence. The lengths of
 * 255 and 1 on the string fields match the column sizes created in the first migration.
 */
using Galroza.Data.Domain;
using FluentNHibernate.Mapping;

namespace Galroza.Data.SaneDataMap
{
  public class UserMap : ClassMap<User>
  {
    public UserMap()
    {
      // An Id of 0 means the user has not been saved yet, so NHibernate inserts it and takes the
      // next value of user_id.
      Id(x => x.Id).GeneratedBy.Sequence("user_id").UnsavedValue("0");
      Map(x => x.ModifyDate);
      Map(x => x.CreateDate);
      Map(x => x.ClientId).Length(255);
      Map(x => x.FirstName).Length(255);
      Map(x => x.LastName).Length(255);
      Map(x => x.Gender).Length(1);
      Map(x => x.Waiver);
      Map(x => x.Height);
      Map(x => x.BirthDate);
      Map(x => x.CloudId);
      Map(x => x.LastPastUserDataUpdate);
      Map(x => x.OnlineMatchDate);
      // TokenCode is the only property here that is marked nullable explicitly.
      Map(x => x.TokenCode).Length(255).Nullable();
      Map(x => x.LastDataDownloaded);
      Map(x => x.Deleted);
    }
  }
}
