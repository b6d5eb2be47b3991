/*
 * Keeps the master table of data-source identifiers and their statuses, plus a cache of created
 * source objects, all guarded by one lock. PerformDiscovery runs the injected discovery function
 * with the remembered identifiers and merges the result into the table. TryOpenSource claims a
 * source for the load cell or the motor controller and opens it; on failure it releases the claim
 * through CloseSource. Lookups by identifier throw ShouldNeverHappenException for ids missing from
 * the table, so discovery has to run before sources are opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.Jank;
using Galroza.Services.ForceCell.Logging;
using Galroza.Services.ForceCell.RememberedSource;
using Galroza.Util.Exceptions;

namespace Galroza.Services.ForceCell.DataSource
{
	public class DataSourceState
	{
		/// <summary>
		/// Receives the remembered identifiers and returns the identifiers found in this pass.
		/// </summary>
		private readonly Func<List<string>, Task<List<string>>> _discoveryFunc;
		private readonly List<string> _rememberedSourceIdentifiers;

		/// <summary>
		/// Entries are added on first use in GetDataSource and removed when CloseSource releases a
		/// source.
		/// </summary>
		private readonly Dictionary<string, IDataReadWriteSource> _dataSourcesByIdentifier;
		private readonly Dictionary<string, DataSourceStatus> _dataSourceStatuses;

		private readonly object _lockObject = new object();

		public DataSourceState(Func<List<string>, Task<List<string>>> discoveryFunc, List<string> rememberedSourceIdentifiers)
		{
			_discoveryFunc = discoveryFunc;
			_rememberedSourceIdentifiers = rememberedSourceIdentifiers;
			_dataSourcesByIdentifier = new Dictionary<string, IDataReadWriteSource>();
			_dataSourceStatuses = new Dictionary<string, DataSourceStatus>();
		}

		public async Task PerformDiscovery(HardwareLogger logger)
		{
			logger.DiscoveryStarting();
			var discoveredDevices = await _discoveryFunc(_rememberedSourceIdentifiers);
			logger.DiscoveryFinished(discoveredDevices);
			UpdateSources(discoveredDevices);
		}

		private void UpdateSources(List<string> newSourceIdentifiers)
		{
			lock (_lockObject)
			{
				var sourcesThatNoLongerExist = new List<string>();
				// Changes are collected here and applied after the loop, because the status
				// dictionary cannot be modified while it is being enumerated.
				var sourcesToMarkAsReadyToTryNowThatTheyExist = new Dictionary<string, DataSourceStatus>();

				foreach (var kvp in _dataSourceStatuses)
				{
					if (newSourceIdentifiers.Contains(kvp.Key))
					{
						if (kvp.Value == DataSourceStatus.DoesNotExist)
						{
							sourcesToMarkAsReadyToTryNowThatTheyExist[kvp.Key] = DataSourceStatus.AvailableToTry;
						}
					}
					else if (kvp.Value == DataSourceStatus.AvailableToTry)
					{
						sourcesThatNoLongerExist.Add(kvp.Key);
					}
				}

				foreach (var newSourceIdentifier in newSourceIdentifiers)
				{
					if (!_dataSourceStatuses.ContainsKey(newSourceIdentifier))
					{
						_dataSourceStatuses[newSourceIdentifier] = DataSourceStatus.AvailableToTry;
					}
				}

				foreach (var sourceThatNoLongerExists in sourcesThatNoLongerExist)
				{
					_dataSourceStatuses[sourceThatNoLongerExists] = DataSourceStatus.DoesNotExist;
				}

				foreach (var kvp in sourcesToMarkAsReadyToTryNowThatTheyExist)
				{
					_dataSourceStatuses[kvp.Key] = kvp.Value;
				}

				foreach (var rememberedSource in _rememberedSourceIdentifiers)
				{
					// Only the text before the first '|' is used as the key; for example, "A|B"
					// registers "A", and a remembered source not yet seen is added as
					// DoesNotExist.
					var strippedIdentifier = rememberedSource.Split('|')[0];
					if (!_dataSourceStatuses.ContainsKey(strippedIdentifier))
					{
						_dataSourceStatuses[strippedIdentifier] = DataSourceStatus.DoesNotExist;
					}
				}
			}
		}

		/// <exception cref="ShouldNeverHappenException"></exception>
		public async Task<(IDataReadWriteSource DataSource, Exception Error)> TryOpenSource(
			string sourceIdentifier
			, HardwarePiece hwPiece
			, IJankLogger jankLogger
			, HardwareLogger opsLogger)
		{
			DataSourceStatus status;
			// Reading the status and claiming the source happen under one lock, so two hardware
			// pieces cannot both claim the same AvailableToTry source.
			lock (_lockObject)
			{
				if (!_dataSourceStatuses.ContainsKey(sourceIdentifier))
				{
					throw new ShouldNeverHappenException(
						"We should have all data sources in our master list!  Even sources that no longer exist!"
					);
				}

				status = _dataSourceStatuses[sourceIdentifier];
				if (status == DataSourceStatus.AvailableToTry)
				{
					_dataSourceStatuses[sourceIdentifier] = hwPiece == HardwarePiece.LoadCell
						? DataSourceStatus.InUseByLoadCell
						: DataSourceStatus.InUseByMotorController;
				}
			}

			switch (status)
			{
				case DataSourceStatus.DoesNotExist:
					{
						// The source object is still returned alongside the error; it is null if
						// creation fails.
						var source = GetDataSource(sourceIdentifier, hwPiece).Item2;
						return (source, new DataSourceDoesNotExistException("Data Source: " + sourceIdentifier + " does not exist!"));
					}

				case DataSourceStatus.AvailableToTry:
					{
						var source = GetDataSource(sourceIdentifier, hwPiece).Item2;
						return await TryOpenSourceInner(source, sourceIdentifier, hwPiece, jankLogger, opsLogger);
					}
			}

			// Any remaining status is an in-use claim: the claiming piece reopens the source, and
			// any other piece gets InUseByOtherHardwarePieceException.
			var mySource = GetDataSource(sourceIdentifier, hwPiece).Item2;
			if (InUseByOurHardwarePiece(hwPiece, status))
			{
				return await TryOpenSourceInner(mySource, sourceIdentifier, hwPiece, jankLogger, opsLogger);
			}

			var inUseByOtherHardwarePieceException =
				new InUseByOtherHardwarePieceException($"Data Source: {sourceIdentifier} is currently {status}");
			return (mySource, inUseByOtherHardwarePieceException);
		}

		private static bool InUseByOurHardwarePiece(HardwarePiece hardwarePiece, DataSourceStatus dataSourceStatus)
		{
			return dataSourceStatus == DataSourceStatus.InUseByLoadCell && hardwarePiece == HardwarePiece.LoadCell
																		|| dataSourceStatus == DataSourceStatus.InUseByMotorController &&
																		hardwarePiece == HardwarePiece.MotorController;
		}

		/// <exception cref="ShouldNeverHappenException"></exception>
		public (bool CanBeTried, IDataReadWriteSource DataSource) GetDataSource(string sourceIdentifier, HardwarePiece hwPiece)
		{
			IDataReadWriteSource CreateSourceFromIdentifier(string identifier)
			{
				return SourceParserFinderService.CreateDataSource(identifier);
			}

			lock (_lockObject)
			{
				if (!_dataSourceStatuses.ContainsKey(sourceIdentifier))
				{
					throw new ShouldNeverHappenException(
						"We should have all data sources in our master list!  Even sources that no longer exist!"
					);
				}

				if (_dataSourcesByIdentifier.ContainsKey(sourceIdentifier))
				{
					return (CanSourceBeTried(sourceIdentifier, hwPiece), _dataSourcesByIdentifier[sourceIdentifier]);
				}

				IDataReadWriteSource createdSource = CreateSourceFromIdentifier(sourceIdentifier);

				if (createdSource != null)
				{
					// A null result is not cached, so the next call tries to create the source
					// again.
					_dataSourcesByIdentifier[sourceIdentifier] = createdSource;
				}

				return (CanSourceBeTried(sourceIdentifier, hwPiece), createdSource);
			}
		}

		public bool CanSourceBeTried(string sourceIdentifier, HardwarePiece hwPiece)
		{
			lock (_lockObject)
			{
				if (!_dataSourceStatuses.ContainsKey(sourceIdentifier))
				{
					throw new ShouldNeverHappenException(
						"We should have all data sources in our master list!  Even sources that no longer exist!"
					);
				}

				DataSourceStatus status = _dataSourceStatuses[sourceIdentifier];
				switch (status)
				{
					case DataSourceStatus.DoesNotExist:
						return false;
					case DataSourceStatus.AvailableToTry:
						return true;
					default:
						return InUseByOurHardwarePiece(hwPiece, status);
				}
			}
		}

		public bool OtherSourcesToTry(string rememberedSource)
		{
			lock (_lockObject)
			{
				// Checks whether any source other than the given one is currently AvailableToTry.
				return _dataSourceStatuses.Any(
					pair => pair.Value == DataSourceStatus.AvailableToTry && pair.Key != rememberedSource
				);
			}
		}

		public List<string> SourceIdentifiers
		{
			get
			{
				lock (_lockObject)
				{
					return _dataSourceStatuses.Keys.ToList();
				}
			}
		}

		public void CloseSource(IDataReadWriteSource dataSource, HardwarePiece piece)
		{
			lock (_lockObject)
			{
				if (!_dataSourceStatuses.ContainsKey(dataSource.SourceIdentifier))
				{
					throw new ShouldNeverHappenException("Should have a status for source: " + dataSource.SourceIdentifier);
				}

				// The source is released only when this piece may use it, meaning it holds the
				// claim or the source is available; DoesNotExist sources and another piece's
				// claims are left untouched.
				if (CanSourceBeTried(dataSource.SourceIdentifier, piece))
				{
					dataSource.Dispose();
					_dataSourceStatuses[dataSource.SourceIdentifier] = DataSourceStatus.AvailableToTry;
					_dataSourcesByIdentifier.Remove(dataSource.SourceIdentifier);
				}
			}
		}

		private async Task<(IDataReadWriteSource DataSource, Exception Error)> TryOpenSourceInner(
			IDataReadWriteSource source,
			string identifier,
			HardwarePiece piece,
			IJankLogger innerJankLogger,
			HardwareLogger innerOpsLogger)
		{
			lock (_lockObject)
			{
				// The claim is set before the await, because the opening itself runs outside the
				// lock.
				_dataSourceStatuses[identifier] = piece == HardwarePiece.LoadCell
					? DataSourceStatus.InUseByLoadCell
					: DataSourceStatus.InUseByMotorController;
			}

			var (success, exception) = await DataSourceOpener.PerformOpening(innerJankLogger, source, innerOpsLogger);

			if (success)
			{
				return (source, null);
			}

			lock (_lockObject)
			{
				// CloseSource disposes the source, resets it to AvailableToTry and drops it from
				// the cache; taking the lock again inside it is allowed, because the lock is
				// reentrant.
				CloseSource(source, piece);

				return (source, exception);
			}
		}
	}
}
