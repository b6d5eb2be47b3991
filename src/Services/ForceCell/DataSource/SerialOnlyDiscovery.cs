/*
 * Discovers serial-port devices only and ignores the remembered list; its signature matches the
 * discovery function that DataSourceState takes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Galroza.Services.ForceCell.SerialPort;

namespace Galroza.Services.ForceCell.DataSource
{
	public static class SerialOnlyDiscovery
	{
		public static async Task<List<string>> DiscoverDevices(List<string> rememberedSources)
		{
			var allReaders = new List<string>();
			var serialReaders = await SerialPortDeviceDiscovery.DiscoverDevices();
			allReaders.AddRange(serialReaders);

			return allReaders;
		}
	}
}
