/*
 * Checks stored PIN records to tell whether a given user owns a given PIN code.
 */
using Galroza.Data.Domain;
using System.Linq;

namespace Galroza.Data.Dao
{
    public class PinAuthDao : AbstractNHibernateDao<PinAuth, int>
    {
        public PinAuthDao(NHibernate.ISession session)
            : base(session)
        { }

        public PinAuthDao()
        { }

        public bool VerifyPinCodeMatchesUser(User user, string pinCode)
        {
            // True when at least one record pairs this user with exactly this code.
            return LinqQuery().Any(p => p.User == user && p.Pin == pinCode);
        }
    }
}
