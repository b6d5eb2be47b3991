/*
 * Lists wired serial ports as data source identifiers. GetSerialPorts asks WMI for serial ports
 * whose Plug and Play device ID contains BTHENUM, which marks Bluetooth-enumerated ports, and
 * removes those names and COM1 from the system's port names. The work runs synchronously, so the
 * returned task is already completed.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace Galroza.Services.ForceCell.SerialPort
{
    public class SerialPortDeviceDiscovery
    {
        public static Task<string[]> DiscoverDevices()
        {
            return Task.FromResult(GetSerialPorts().Select(SerialPortDataSource.BuildIdentifier).ToArray());
        }

        private static IReadOnlyCollection<string> GetSerialPorts()
        {
            var bluetoothPortNames = new List<string>();
            using (var managementObjSearcher = new ManagementObjectSearcher("SELECT PNPDeviceID, DeviceID FROM Win32_SerialPort"))
            {
                // Null management objects are skipped before their properties are read.
                var ports = managementObjSearcher.Get().Cast<ManagementObject>().Where(pot => pot != null)
                    .Where(port => port["PNPDeviceID"].ToString().Contains("BTHENUM"))
                    .Select(port => port["DeviceID"].ToString());

                bluetoothPortNames.AddRange(ports);
            }

            var wiredPortNames = System.IO.Ports.SerialPort.GetPortNames()
                // remove bluetooth ports
                .Where(port => !bluetoothPortNames.Contains(port))
                // remove COM1
                .Where(port => port != "COM1");

            return wiredPortNames.ToList();
        }
    }
}
