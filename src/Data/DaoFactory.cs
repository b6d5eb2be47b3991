/*
 * Creates DAOs of any type that takes a session, and closes the session.
 */
using Galroza.Data.Dao;
using NHibernate;

namespace Galroza.Data
{
    public interface IDaoFactory
    {
        TDao Get<TDao>() where TDao : ISetSession, new();
        void CloseSession();
    }
}
