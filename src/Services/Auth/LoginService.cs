/*
 * Answers login questions through the user DAO.
 */
using System.Collections.Generic;
using Galroza.Data.Dao;
using Galroza.Data.Domain;

namespace Galroza.Services.Auth
{
    public class LoginService
    {
        private readonly UserDao _userDao;
        private readonly PinAuthDao _pinAuthDao;

        public LoginService(UserDao userDao, PinAuthDao pinAuthDao)
        {
            _userDao = userDao;
            _pinAuthDao = pinAuthDao;
        }

        public IList<User> GetUsersWithName(string name)
        {
            // Every user with the given name is returned, inside a transaction the DAO opens.
            // There may be several or none.
            return _userDao.RunInTransaction(() => _userDao.GetUsersWithName(name));
        }
    }
}
