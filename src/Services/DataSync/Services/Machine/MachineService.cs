/*
 * Service named "machine" that builds the version-report request.
 */
using System;

namespace Galroza.Services.DataSync.Services.Machine
{
	public class MachineService : BaseDataSyncService
	{
		public override string Name { get; } = "machine";

		public MachineService(Initializer initializer) : base(initializer) { }

		/// <summary>
		/// The machine id is not passed in; the request copies it from this service.
		/// </summary>
		public UpdateVersionRequest UpdateVersion(Version versionToReport, string updateChannelToReport, string computerName)
		{
			return new UpdateVersionRequest(this, versionToReport, updateChannelToReport, computerName);
		}
	}
}
