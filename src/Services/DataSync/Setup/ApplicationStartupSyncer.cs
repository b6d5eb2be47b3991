/*
 * Runs the startup sync in four steps and reports progress to the Startup status category as 0 to
 * 3 of 4 before each one. The steps are: report the software version, apply cloud matches to
 * locally known past users, download the other users the location is allowed to see, and handle
 * revoked or deleted users. Each step catches its own exceptions, so a failure marks the status
 * Failed and raises OnException through RaiseConditionally, while the later steps still run.
 * SyncEverything returns true only when all four steps report success. The shared SessionWrapper
 * supplies a database session to each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Galroza.Config;
using Galroza.Data;
using Galroza.Data.Dao;
using Galroza.Data.Domain;
using Galroza.Infrastructure;
using Galroza.Services.DataSync.Downloader;
using Galroza.Services.DataSync.Logging;
using Galroza.Services.DataSync.Revocation;
using Galroza.Services.DataSync.Revocation.CloudService;
using Galroza.Services.DataSync.Services.Locations;
using Galroza.Services.DataSync.Services.Machine;
using Galroza.Services.DataSync.Status;
using Galroza.Services.OperationsNotification.Interfaces;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;

namespace Galroza.Services.DataSync.Setup
{
	public class ApplicationStartupSyncer : IExceptionHappened
	{
		private readonly LocationsService _locationsService;
		private readonly MachineOptions _options;
		private readonly SessionWrapper _wrapper;
		private readonly FullUserDataDownloader _fullUserDataDownloader;
		private readonly MachineService _machineService;
		private readonly UserConsentRevoker _revoker;
		private readonly UserDataDeleter _deleter;

		/// <summary>
		/// Each kind of notice has its own options instance rather than sharing one, and all of
		/// them take the same constructor argument.
		/// </summary>
		private readonly ConditionallyNotifyOptions _notCompletelyMatchedOptions
			= new ConditionallyNotifyOptions(5);
		private readonly ConditionallyNotifyOptions _downloadedPastMatchedOptions
			= new ConditionallyNotifyOptions(5);
		private readonly ConditionallyNotifyOptions _usersDownloadedOptions
			= new ConditionallyNotifyOptions(5);
		private readonly ConditionallyNotifyOptions _syncErrorOptions
			= new ConditionallyNotifyOptions(5);
		private readonly ConditionallyNotifyOptions _machineVersionErrorOptions
			= new ConditionallyNotifyOptions(5);

		public ApplicationStartupSyncer(
			LocationsService locationsService,
			MachineOptions options,
			SessionWrapper wrapper,
			FullUserDataDownloader fullUserDataDownloader,
			MachineService machineService,
			UserConsentRevoker revoker,
			UserDataDeleter deleter)
		{
			_locationsService = locationsService;
			_options = options;
			_wrapper = wrapper;
			_fullUserDataDownloader = fullUserDataDownloader;
			_machineService = machineService;
			_revoker = revoker;
			_deleter = deleter;
		}

		public async Task<bool> SyncEverything()
		{
			// Progress is reported as the step index out of this count. After Processing(3, 4) the
			// status goes to Successful, not to Processing(4, 4).
			var totalSteps = 4;
			CloudLogging.Work.SetStatus(TopLevelCategoryKey.Startup, StatusDetails.Processing(0, totalSteps));
			// The version report catches its own exceptions and returns false, so it needs no try
			// block here.
			var machineReportingWorked =
				await ReportMachineVersion(new SyncCategoryKey(SyncDirection.Upload, SyncItemType.SoftwareVersion));
			CloudLogging.Work.SetStatus(TopLevelCategoryKey.Startup, StatusDetails.Processing(1, totalSteps));

			// The past-user sync runs in one session so that its UserDao and transaction share it.
			// Exceptions are caught inside, so the session call returns false instead of throwing.
			var pastWorked = await _wrapper.RunInSessionAsync(async f =>
			{
				var d = f.Get<UserDao>();
				var worked = false;
				try
				{
					worked = await SyncPastUsers(d);
				}
				catch (Exception e)
				{
					CloudLogging.Work.SetStatus(TopLevelCategoryKey.Startup,
						StatusDetails.Failed(new Exception("Failed Processing Local Users", e)));
					OnException.RaiseConditionally(this, () =>
						new NotifyExceptionEventArgs("Error when finding and downloading existing matched past data users", new Exception($"Got an error when trying to download existing matched past data users", e)),
						_syncErrorOptions);
				}

				return worked;
			});
			
			// A failure here does not stop the revocation step below.
			var othersWorked = false;
			try
			{
				CloudLogging.Work.SetStatus(TopLevelCategoryKey.Startup, StatusDetails.Processing(2, totalSteps));
				othersWorked = await SyncOtherCloudUsers(_wrapper);
			}
			catch (Exception e)
			{
				CloudLogging.Work.SetStatus(TopLevelCategoryKey.Startup,
					StatusDetails.Failed(new Exception("Failed downloading New Users", e)));
				OnException.RaiseConditionally(this, () =>
					new NotifyExceptionEventArgs("Error when finding and downloading existing matched cloud users", new Exception($"Got an error when trying to download existing matched cloud users", e)),
					_syncErrorOptions);
			}


			var revocationsWorked = false;
			try
			{
				CloudLogging.Work.SetStatus(TopLevelCategoryKey.Startup, StatusDetails.Processing(3, totalSteps));
				revocationsWorked = await HandleRevocations();
				// Successful is set whenever the revocation step returns without throwing, even
				// after earlier failures or a false result. The Startup status can therefore read
				// Finished while the method returns false.
				CloudLogging.Work.SetStatus(TopLevelCategoryKey.Startup, StatusDetails.Successful("Finished"));
			}
			catch (Exception e)
			{
				CloudLogging.Work.SetStatus(TopLevelCategoryKey.Startup,
					StatusDetails.Failed(new Exception("Failed Processing De-syncs", e)));
				OnException.RaiseConditionally(this, () =>
						new NotifyExceptionEventArgs("Error when finding and handling revoked / deleted users", new Exception($"Got an error when trying to handle revoked / deleted users", e)),
					_syncErrorOptions);
			}


			// Example: the version report works, past users work, the other-users step throws and
			// revocations work, which gives false.
			return machineReportingWorked && pastWorked && othersWorked && revocationsWorked;
		}

		/// <summary>
		/// Returns false if any revoked user is not fully deleted or if deleting any deleted user's
		/// data fails. Statuses other than "revoked" and "deleted" are ignored, and an empty list
		/// returns true.
		/// </summary>
		private async Task<bool> HandleRevocations()
		{
			var results = await _locationsService.GetDesyncedUsers(_options.LocationId).ExecuteAsync();
			var allWorked = true;
			
			foreach (var status in results)
			{
				switch (status.Status)
				{
					case "revoked":
						// Revocations are awaited one user at a time, and one failure does not
						// stop the rest.
						var status2 = await _revoker.RevokeConsent(status.Uuid);
						if (status2 != RevocationStatus.FullyDeleted)
						{
							allWorked = false;
						}
						break;
					case "deleted":
					    // Each deletion runs in its own synchronous session.
					    var worked = _wrapper.RunInSession(f => _deleter.DeleteUserData(f, status.Uuid));
						if (!worked)
						{
							allWorked = false;
						}
						break;
				}
			}

			return allWorked;
		}

		/// <summary>
		/// Sends the entry assembly version, the update channel and the machine name. An "OK"
		/// status also copies the server's Notify flag into the shared options; any other status,
		/// or any exception, returns false.
		/// </summary>
		private async Task<bool> ReportMachineVersion(ICategoryKey categoryKey)
		{
			try
			{
				CloudLogging.Work.SetStatus(categoryKey, StatusDetails.Processing(0, 1));
				// A null version is turned into an exception so that it takes the same Failed path
				// as a network error.
				var softwareVersion = Assembly.GetEntryAssembly()?.GetName().Version;
				if (softwareVersion == null)
					throw new InvalidOperationException("Could not get assembly version to report as the software version for this machine.");
				var response = await _machineService
					.UpdateVersion(softwareVersion, _options.UpdateChannel, Environment.MachineName)
					.ExecuteAsync();
				var worked = response.Status == "OK";
				if (worked)
				{
					CloudLogging.Work.SetStatus(categoryKey, StatusDetails.Successful("Finished"));
					_options.NotifyOps = response.Notify;
				}
				else
				{
					CloudLogging.Work.SetStatus(categoryKey,
						StatusDetails.Failed(new Exception(
							$"Unexpected response from server: was expecting \"OK\" status but got: {response.Status}")));
				}

				return worked;
			}
			catch (Exception e)
			{
				CloudLogging.Work.SetStatus(categoryKey, StatusDetails.Failed(e));
				OnException.RaiseConditionally(this, () => new NotifyExceptionEventArgs("Got an error when trying to report the machine's version", e), _machineVersionErrorOptions);
				return false;
			}
		}

		/// <summary>
		/// Runs in a transaction with a table lock and sends the cloud IDs already synced locally.
		/// For each returned past user whose local record exists and matches, it copies the cloud
		/// ID, match date, names and birth date (as UTC) onto that record. Results that do not
		/// match raise a notice and are skipped, and an empty result list returns true at once.
		/// </summary>
		private Task<bool> SyncPastUsers(UserDao dao)
		{
			return dao.RunInTransactionAsync(TransactionFlags.UseTransactionCommitFlushPolicy | TransactionFlags.LockTable,
				async () =>
				{
					var cloudIds = dao.GetSyncedCloudIds();
					var results = await _locationsService.FindMatchedPastDataUsers(_options.LocationId, cloudIds)
						.ExecuteAsync();
					if (!results.Any()) return true;
					var downloadedPastMatches = new List<PastDataUserResponse>();
					foreach (var u in results)
					{
						var localUser = dao.GetById(u.UserId);
						if (localUser != null && u.MatchesUser(localUser))
						{
							localUser.CloudId = u.OnlineGuid;
							localUser.OnlineMatchDate = u.OnlineMatchDate;
							localUser.FirstName = u.FirstName;
							localUser.LastName = u.LastName;
							localUser.BirthDate = u.BirthDate.ToUniversalTime();
							dao.SaveOrUpdate(localUser);
							downloadedPastMatches.Add(u);
						}
						else
						{
							OnException.RaiseConditionally(this, () => new NotifyExceptionEventArgs($"Past User Download didn't match: {localUser?.DisplayName}"+ $" does not match: {u.FirstName} {u.LastName}", new Exception($"Past User Download didn't match: {localUser?.DisplayName}"+ $" does not match: {u.FirstName} {u.LastName}")), _notCompletelyMatchedOptions);
						}
					}

					if (downloadedPastMatches.Any())
					{
						var subject = $"Downloaded {downloadedPastMatches.Count} previously matched data users during pre-sync";
						// Builds a comma-separated list of names with no leading comma, for
						// example "A B" followed by "A B, C D".
						var infoString = downloadedPastMatches.Aggregate("",
							(current, pdr) => string.IsNullOrEmpty(current)
								? $"{current}{pdr.FirstName} {pdr.LastName}"
								: $"{current}, {pdr.FirstName} {pdr.LastName}");
						var message = $"{subject}: {infoString}";
						OnException.RaiseConditionally(this, () => new NotifyExceptionEventArgs(subject, new Exception(message)), _downloadedPastMatchedOptions);
					}

					// Mismatches do not make this false; only a thrown exception counts as a
					// failure to the caller.
					return true;
				});
		}

		/// <summary>
		/// Reads the synced cloud IDs in a transaction inside its own session and asks for the
		/// allowed users given those IDs. It keeps one response per cloud ID, downloads those users
		/// in parallel and raises a notice that lists their names.
		/// </summary>
		private async Task<bool> SyncOtherCloudUsers(SessionWrapper wrapper)
		{
			var cloudIds = await wrapper.RunInSessionAsync(factory => Task.Run(() =>
			{
				var dao = factory.Get<UserDao>();
				return dao.RunInTransaction(() => dao.GetSyncedCloudIds());
			}));
			// Find all users currently authorized for our organization
			var findUserResponses = await _locationsService
				.FindAllowedUsers(_options.LocationId, cloudIds)
				.ExecuteAsync();

			// Determine which users to use from our response and remove duplicates
			var useTheseResponses = new Dictionary<string, FindUserResponse>();
			// Walking backwards and keeping the first response seen per key keeps the last
			// response for each cloud ID; for example, [X1, Y, X2] keeps X2 and Y.
			foreach (var response in findUserResponses.AsEnumerable().Reverse())
			{
				if (!useTheseResponses.ContainsKey(response.CloudId))
				{
					useTheseResponses[response.CloudId] = response;
				}
			}

			// Having nothing to download counts as success.
			if (useTheseResponses.Count == 0) return true;
			
			await DownloadAllUsersParallelAsync(wrapper, useTheseResponses.Values);

			if (useTheseResponses.Values.Count > 0)
			{
				var userListMessage = useTheseResponses.Values.Aggregate(
					"",
					(current, findUserResponse) => string.IsNullOrEmpty(current)
						? $"{current}{findUserResponse.FirstName} {findUserResponse.LastName}"
						: $"{current}, {findUserResponse.FirstName} {findUserResponse.LastName}"
				);
				OnException.RaiseConditionally(this, () => new NotifyExceptionEventArgs($"Users downloaded on startup: {useTheseResponses.Values.Count}", new Exception($"Downloaded these users: {userListMessage}")), _usersDownloadedOptions);
			}
			
			// Returns true whenever the parallel download finishes without throwing.
			return true;
		}

		private async Task DownloadAllUsersParallelAsync(SessionWrapper wrapper,
			IEnumerable<FindUserResponse> responses)
		{
			// Raises the process-wide default HTTP connection limit to 8 for the parallel
			// downloads, then puts the previous value back.
			var oldLimit = ServicePointManager.DefaultConnectionLimit;
			ServicePointManager.DefaultConnectionLimit = 8;
			// Each user is downloaded in its own session, and the processor count is passed as the
			// degree of parallelism.
			await responses.ParallelForEachAsync(Environment.ProcessorCount, userResponse => wrapper.RunInSessionAsync(
				factory => _fullUserDataDownloader.DownloadData(factory, userResponse.CloudId, userResponse.GalrozaCode,
					true)));
			ServicePointManager.DefaultConnectionLimit = oldLimit;
		}

		/// <summary>
		/// Raised only through RaiseConditionally, with one of the options fields above.
		/// </summary>
		public event EventHandler<NotifyExceptionEventArgs> OnException;
	}
}
