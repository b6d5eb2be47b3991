/*
 * Fetches a user's exercise-set statistics from the cloud. Before it can build the user's
 * credential, it makes sure the user has a token code, working in its own database session and
 * transaction. When that is not possible, it returns an empty statistics object without asking the
 * cloud.
 */
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Model;
using Galroza.Services.DataSync.OAuth.Flow;
using Galroza.Services.DataSync.Services.UserData;

namespace Galroza.Services.DataSync.DataRetrieval
{
    /// <summary>
    /// Reads a user's exercise-set statistics from the cloud with the user's own credential.  Without cloud support (or
    /// for a user who is not in the cloud) the statistics are empty.
    /// </summary>
    public class UserDataRetriever : IRetrieveUserData
    {
        private readonly UserTokenCodeDownloader _tokenCodeDownloader;
        private readonly GalrozaUserCodeOauthBroker _broker;
        private readonly SessionWrapper _sessionWrapper;

        /// <summary>
        /// A retriever built this way has no broker, so it always returns empty statistics.
        /// </summary>
        public UserDataRetriever()
        {
        }

        public UserDataRetriever(UserTokenCodeDownloader tokenCodeDownloader, GalrozaUserCodeOauthBroker broker,
            SessionWrapper sessionWrapper)
        {
            _tokenCodeDownloader = tokenCodeDownloader;
            _broker = broker;
            _sessionWrapper = sessionWrapper;
        }

        public ValueTask<UserExerciseSetsStats> RetrieveExerciseSetsStats(User user)
        {
            // A null user or a user with no cloud id also gets empty statistics, synchronously.
            if (_broker == null || string.IsNullOrEmpty(user?.CloudId))
            {
                return new ValueTask<UserExerciseSetsStats>(new UserExerciseSetsStats());
            }

            return new ValueTask<UserExerciseSetsStats>(Retrieve(user));
        }

        private async Task<UserExerciseSetsStats> Retrieve(User user)
        {
            // This step must finish before user.TokenCode is read below. The lambda returns true
            // only because the transaction call needs a result.
            await _sessionWrapper.RunInSessionAsync(factory =>
            {
                var userDao = factory.Get<UserDao>();
                return userDao.RunInTransactionAsync(async () =>
                {
                    await _tokenCodeDownloader.EnsureTokenCodeForUser(user, userDao);
                    return true;
                });
            });

            var credential = await _broker.GetCredentialForUser(user.CloudId, user.TokenCode);
            // The service is disposed as soon as the single request finishes.
            using (var service = new UserDataService(_broker.CreateSyncInitializer(credential)))
            {
                return await service.GetUserExerciseSetsStats(user.CloudId).ExecuteAsync();
            }
        }
    }
}
