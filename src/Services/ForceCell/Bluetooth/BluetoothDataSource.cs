/*
 * Wraps one Bluetooth device as a read/write data source over the serial-port service. Open
 * refreshes the device and requires it to be authenticated. It then connects a new client on
 * channel 1 and builds a reader and writer over the network stream, which ReadChunk and WriteData
 * then use. Open reports most failures as a (false, exception) pair and records LastError, but it
 * rethrows pairing problems and escalates repeated address-not-available errors. Close tears down
 * the stream, reader and writer and closes the client, so Open has to run again before the next
 * read or write.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Galroza.Services.ForceCell.DataSource;
using Galroza.Services.ForceCell.Exceptions;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

namespace Galroza.Services.ForceCell.Bluetooth
{
	/// <inheritdoc />
	public class BluetoothDataSource : IDataReadWriteSource
	{
		/// <inheritdoc />
		public DeviceType DeviceType => DeviceType.Bluetooth;

		/// <inheritdoc />
		public string SourceDescription => $"Bluetooth: {Device.Describe()}";

		/// <inheritdoc />
		public string SourceIdentifier => $"Bluetooth:{Device.DeviceAddress.ToString("N")}";

		/// <inheritdoc />
		public bool HasData => _client.Connected && _stream != null && _stream.DataAvailable;

		/// <inheritdoc />
		public bool IsReady => _client.Connected && _stream != null;

		public readonly BluetoothDeviceInfo Device;

		private BluetoothClient _client;

		private NetworkStream _stream;
		private StreamReader _streamReader;
		private StreamWriter _streamWriter;
		/// <summary>
		/// One 4096-char buffer is reused by every ReadChunk call, so a single read returns at most
		/// 4096 characters.
		/// </summary>
		private readonly char[] _chunkBuffer;
		/// <summary>
		/// Counts address-not-available failures over the life of this instance; nothing in this
		/// class resets it when an open succeeds.
		/// </summary>
		private int _failedOpensNotAvailable;

		private const int MaxFailedOpens = 5;

		public BluetoothDataSource(BluetoothDeviceInfo device)
		{
			Device = device;
			_chunkBuffer = new char[4096];
			_failedOpensNotAvailable = 0;
		}

		/// <inheritdoc />
		public void Dispose()
		{
			Close();
			_streamReader?.Dispose();
			_stream?.Dispose();
			_client?.Dispose();
		}

		public string LastError { get; private set; }

		public static string BuildIdentifier(BluetoothDeviceInfo device)
		{
			// Uses the same format as SourceIdentifier, so identifiers from discovery match the
			// keys later used for this source.
			return $"Bluetooth:{device.DeviceAddress.ToString("N")}";
		}

		/// <inheritdoc />
		public string ReadChunk()
		{
			// A return count of 0, which marks the end of the stream, produces an empty string.
			var readCount = _streamReader.Read(_chunkBuffer, 0, _chunkBuffer.Length);
			return new string(_chunkBuffer, 0, readCount);
		}

		/// <inheritdoc />
		public (bool, Exception) Open()
		{
			try
			{
				// Refresh first so Authenticated reflects the current pairing state rather than
				// the state captured at discovery.
				Device.Refresh();

				if (!Device.Authenticated)
				{
					throw new NeedsPairingException();
				}

				_client = new BluetoothClient();

				// Channel 1 of the serial-port service; a fresh client is created on every Open.
				var btEndpoint = new BluetoothEndPoint(Device.DeviceAddress, BluetoothService.SerialPort, 1);

				_client.Connect(btEndpoint);
				_stream = _client.GetStream();
				_streamReader = new StreamReader(_stream);
				_streamWriter = new StreamWriter(_stream);

				return (true, null);
			}
			catch (NeedsPairingException)
			{
				// Rethrown so it escapes the generic catch below and reaches the caller as an
				// exception instead of a (false, ex) result.
				throw;
			}
			catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressNotAvailable)
			{
				_failedOpensNotAvailable++;

				SetLastError(ex);

				// Equality means the intervention exception fires only on the fifth such failure;
				// from the sixth on, the counter keeps rising and the method returns (false, ex)
				// again.
				if (_failedOpensNotAvailable == MaxFailedOpens)
				{
					throw new NeedsInterventionException("The base GALROZA hardware needs to be restarted.  Please un-plug the base hardware and plug it back in again and click on Try Connecting Again.", ex, null, true);
				}

				return (false, ex);
			}
			catch (SocketException ex)
			{
				SetLastError(ex);

				return (false, ex);
			}
			catch (Exception ex)
			{
				SetLastError(ex);

				return (false, ex);
			}
		}

		private void SetLastError(Exception exception)
		{
			// Socket errors also record SocketErrorCode, so LastError can tell, for example,
			// address-not-available apart from other socket failures.
			if (exception is SocketException socketException)
			{
				LastError =
					$@"{socketException.GetType().FullName} Socket Error: {socketException.SocketErrorCode} {socketException.Message}";
			}
			else
			{
				LastError = exception.GetType().FullName + " " + exception.Message;
			}
		}

		/// <inheritdoc />
		public void Close()
		{
			if (_stream != null)
			{
				//If StreamReader is not disposed, Bluetooth device will throw an exception when a connection is reestablished
				_stream?.Close();
				_stream?.Dispose();
				_stream = null;
			}

			_streamReader?.Close();
			_streamReader?.Dispose();
			_streamReader = null;

			_streamWriter?.Close();
			_streamWriter?.Dispose();
			_streamWriter = null;

			// The client is closed but the field is kept; Open replaces it with a new client.
			_client?.Close();
		}

		public void WriteData(string data)
		{
			_streamWriter.Write(data.ToCharArray());
			// Flush pushes the text out right away instead of leaving it in the writer's buffer.
			_streamWriter.Flush();
		}
	}
}
