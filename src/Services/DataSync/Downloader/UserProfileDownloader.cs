/*
 * Downloads one cloud user's profile with that user's credential, then copies it onto the local
 * user with the same cloud id, creating the user if none exists, and saves it. Progress, success
 * and failure are reported under a per-user profile-download status key. Errors never escape; they
 * become a false result.
 */
using System;
using System.Threading.Tasks;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.OAuth.Flow;
using Galroza.Services.DataSync.Services.UserData;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification.Interfaces;

namespace Galroza.Services.DataSync.Downloader
{
    /// <summary>Downloads a cloud user's profile (api/users/{userId}) into the local user with that cloud id, adding the user if new.</summary>
    public class UserProfileDownloader
    {
        private GalrozaUserCodeOauthBroker Broker { get; }

        public UserProfileDownloader(GalrozaUserCodeOauthBroker broker)
        {
            Broker = broker;
        }

        /// <summary>
        /// Passing runInTransaction as false runs the work directly, for callers that already hold
        /// a transaction on this DAO.
        /// </summary>
        public Task<bool> DownloadUserData(IDaoFactory daoFactory, string cloudUserId, string galrozaCode, bool runInTransaction = true)
        {
            var userDao = daoFactory.Get<UserDao>();

            if (!runInTransaction)
            {
                return InternalDownloadUserData(userDao, cloudUserId, galrozaCode);
            }

            return userDao.RunInTransactionAsync(() => InternalDownloadUserData(userDao, cloudUserId, galrozaCode));
        }

        private async Task<bool> InternalDownloadUserData(UserDao userDao, string cloudUserId, string galrozaCode)
        {
            // The key combines direction, item type and cloud id, so each user's profile download
            // has its own status.
            var phaseKey = new SyncCategoryKey(SyncDirection.Download, SyncItemType.ProfileData, cloudUserId);
            try
            {
                // Reports 0 of 1, because a whole profile counts as one item.
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Processing(0, 1));

                var credential = await Broker.GetCredentialForUser(cloudUserId, galrozaCode);
                User profile;
                using (var service = new UserDataService(Broker.CreateSyncInitializer(credential)))
                {
                    profile = await service.GetUserData(cloudUserId).ExecuteAsync();
                }

                // Looks the user up by cloud id, so downloading twice updates the same row instead
                // of adding another.
                var user = userDao.GetByCloudId(cloudUserId) ?? new User { CloudId = cloudUserId };
                // These fields are overwritten even when the profile's value is null.
                user.FirstName = profile.FirstName;
                user.LastName = profile.LastName;
                user.BirthDate = profile.BirthDate;
                user.Gender = profile.Gender;
                user.Height = profile.Height;
                user.Waiver = profile.Waiver;
                // ClientId is the exception: a null from the cloud keeps the local value.
                user.ClientId = profile.ClientId ?? user.ClientId;
                // The code that produced the credential is stored on the user.
                user.TokenCode = galrozaCode;
                user.ModifyDate = DateTime.Now;
                userDao.SaveOrUpdate(user);

                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Successful("Finished"));
                return true;
            }
            catch (Exception e)
            {
                // Any failure, from authorisation through saving, is recorded as Failed, and the
                // method returns false.
                CloudLogging.Work.SetStatus(phaseKey, StatusDetails.Failed(e));
                return false;
            }
        }
    }
}
