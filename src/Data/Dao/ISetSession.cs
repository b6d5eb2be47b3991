using Galroza.Util.NotifyException;
using NHibernate;

namespace Galroza.Data.Dao
{
    /// <summary>
    /// An abstract type for finding DAO types.
    /// </summary>
    public interface ISetSession : IExceptionHappened
    {
        /// <summary>
        /// Lets a DAO built with its parameterless constructor receive its session afterwards.
        /// </summary>
        void SetSession(ISession session);
    }
}
