/*
 * Makes sure a user has a token code. When the user has none, it asks the cloud for one with this
 * machine's location id and saves it on the user.
 */
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Services.UserData;

namespace Galroza.Services.DataSync.OAuth.Flow
{
    /// <summary>Fetches a user's token code (api/users/{userId}/credentials/{locationId}) when the database has none yet.</summary>
    public class UserTokenCodeDownloader
    {
        private readonly UserDataService _userDataService;
        private readonly MachineOptions _options;

        public UserTokenCodeDownloader(UserDataService userDataService, MachineOptions options)
        {
            _userDataService = userDataService;
            _options = options;
        }

        public async Task EnsureTokenCodeForUser(User user, UserDao userDao)
        {
            if (!string.IsNullOrEmpty(user.TokenCode))
            {
                return;
            }

            var response = await _userDataService.GetUserCredentials(user.CloudId, _options.LocationId).ExecuteAsync();
            // A reply given as a JSON string arrives in quotes, which are stripped, so "abc"
            // becomes abc; any other reply is stored as it is.
            user.TokenCode = response.StartsWith("\"")
                ? response.Substring(1, response.Length - 2)
                : response;
            userDao.SaveOrUpdate(user);
        }
    }
}
