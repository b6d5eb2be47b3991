/*
 * Wraps a named serial port as a text data source: it opens the port with fixed line settings,
 * writes strings, and reads whatever characters have arrived in chunks. The port object is created
 * on the first Open and kept for later opens until Dispose releases it. Instances are equal when
 * their port names are equal, and SourceIdentifier uses the same format as BuildIdentifier, so
 * discovered identifiers match open sources.
 */
using System;
using System.IO.Ports;
using Galroza.Services.ForceCell.DataSource;

namespace Galroza.Services.ForceCell.SerialPort
{
    public class SerialPortDataSource : IDataReadWriteSource, IEquatable<SerialPortDataSource>
    {
        private readonly string _portName;
        private System.IO.Ports.SerialPort _port;
        /// <summary>
        /// Reused read buffer of 4096 chars; a single chunk never exceeds this size.
        /// </summary>
        private readonly char[] _chunkBuffer;

        public SerialPortDataSource(string portName)
        {
            _portName = portName;
            _chunkBuffer = new char[1024 * 4];
        }

        #region IDataReadPort implementation

        public void Dispose()
        {
            _port?.Dispose();
            _port = null;
        }

        public DeviceType DeviceType => DeviceType.WiredUsb;

        public string SourceDescription => $"Serial Port: {_portName}";

        public string SourceIdentifier => $"Serial:{_portName}:{DeviceType}";

        /// <summary>
        /// Builds the same string as SourceIdentifier without an instance; for example, COM3 gives
        /// Serial:COM3:WiredUsb.
        /// </summary>
        public static string BuildIdentifier(string portName)
        {
            return $"Serial:{portName}:{DeviceType.WiredUsb}";
        }

        /// <summary>
        /// False when no port exists, because the lifted comparison of a null count with 0 is
        /// false.
        /// </summary>
        public bool HasData => _port?.BytesToRead > 0;

        public bool IsReady => _port?.IsOpen ?? false;

        public string LastError { get; private set; }

        /// <summary>
        /// A timeout after the 200 ms read timeout, an I/O error, or an operation on a closed port
        /// all yield an empty string, so an empty result only means that nothing was read.
        /// </summary>
        public string ReadChunk()
        {
            try
            {
                var charsRead = _port.Read(_chunkBuffer, 0, _chunkBuffer.Length);
                return new string(_chunkBuffer, 0, charsRead);
            }
            catch (TimeoutException)
            {
                return string.Empty;
            }
            catch (System.IO.IOException)
            {
                return string.Empty;
            }
            catch (InvalidOperationException)
            {
                return string.Empty;
            }
        }

        public (bool, Exception) Open()
        {
            try
            {
                // Created once and reused, so a closed port can be reopened with the same
                // settings.
                if (_port == null)
                {
                    _port = new System.IO.Ports.SerialPort(
                        portName: _portName,
                        baudRate: 9600,
                        parity: Parity.None,
                        dataBits: 8,
                        stopBits: StopBits.One)
                    {
                        ReadTimeout = 200,
                        WriteTimeout = 2000
                    };
                }

                _port.Open();
                // Both buffers are cleared after opening, so data left over from before the open
                // is neither read nor sent.
                _port.DiscardInBuffer();
                _port.DiscardOutBuffer();
                return (_port.IsOpen, null);
            }
            catch (Exception e)
            {
                // On failure, the exception text is kept in LastError, the port is closed if it
                // did open, and the exception is returned instead of thrown.
                LastError = $"{e.GetType().FullName} {e.Message}";
                if (_port?.IsOpen ?? false)
                {
                    _port.Close();
                }

                return (false, e);
            }
        }

        public void Close()
        {
            _port.Close();
        }

        #endregion IDataReadPort implementation

        #region IDataWritePort implementation

        public void WriteData(string data)
        {
            _port.Write(data);
        }

        #endregion IDataWritePort implementation

        #region IEquatable<SerialPortDataSource> implementation

        public bool Equals(SerialPortDataSource other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Port names are compared ordinally and case-sensitively, which matches GetHashCode.
            return string.Equals(_portName, other._portName);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires the exact same runtime type, so a subclass instance never equals a base
            // instance through this overload.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((SerialPortDataSource)obj);
        }

        public override int GetHashCode()
        {
            return _portName?.GetHashCode() ?? 0;
        }

        #endregion IEquatable<SerialPortDataSource> implementation
    }
}
