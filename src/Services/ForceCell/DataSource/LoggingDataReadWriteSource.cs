/*
 * Decorates another data source, passing each member through while recording opens, closes,
 * writes, reads and exceptions in a circular log sized by NumberOfLogs, which the Log property
 * returns. Wrap returns an existing wrapper unchanged, so sources are never wrapped twice.
 * Exceptions from the inner source are logged and then rethrown. When the inner source is null,
 * members fall back to WiredUsb, empty strings, false, or a failed Open result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Galroza.Util;
using Galroza.Util.Exceptions;
using Galroza.Util.Extensions;

namespace Galroza.Services.ForceCell.DataSource
{
	public class LoggingDataReadWriteSource : IDataReadWriteSource
	{
		private readonly IDataReadWriteSource _source;
		private readonly CircularLog _log = new CircularLog(NumberOfLogs);

		private const int NumberOfLogs = 125;

		public static LoggingDataReadWriteSource Wrap(IDataReadWriteSource source)
		{
			if (source is LoggingDataReadWriteSource alreadyWrapped)
			{
				return alreadyWrapped;
			}

			return new LoggingDataReadWriteSource(source);
		}

		/// <summary>
		/// The constructor is private, so wrappers can only be made through Wrap and its
		/// double-wrap check.
		/// </summary>
		private LoggingDataReadWriteSource(IDataReadWriteSource source)
		{
			_source = source;
		}
		/// <inheritdoc/>
		public void Dispose()
		{
			WrappedRun(() => _source?.Dispose());
		}

		/// <inheritdoc/>
		public DeviceType DeviceType => _source?.DeviceType ?? DeviceType.WiredUsb;

		/// <inheritdoc/>
		public string SourceDescription => _source?.SourceDescription ?? String.Empty;

		/// <inheritdoc/>
		public string SourceIdentifier => _source?.SourceIdentifier ?? String.Empty;
		/// <inheritdoc/>
		public string LastError => _source?.LastError ?? String.Empty;

		/// <summary>
		/// Console output is on by default, but every wrapped member passes false, so it only
		/// writes to the circular log.
		/// </summary>
		internal void AddLog(string log, bool alsoToConsole = true)
		{
			_log.Add(log);
			if (alsoToConsole)
			{
				Console.WriteLine(log);
			}
		}

		/// <inheritdoc/>
		public (bool, Exception) Open()
		{
			return WrappedRun(() =>
			{
				AddLog("OPENING", alsoToConsole: false);
				// A null inner source gives a failure tuple instead of throwing.
				return _source?.Open() ?? (false, new ShouldNeverHappenException("Data Source was null"));
			});
		}

		/// <inheritdoc/>
		public void Close()
		{
			WrappedRun(() =>
			{
				AddLog("CLOSING", alsoToConsole: false);
				_source?.Close();
			});
		}

		/// <inheritdoc/>
		public void WriteData(string data)
		{
			WrappedRun(() =>
			{
				AddLog($"WRITING DATA: \'{data}\'", alsoToConsole: false);
				_source?.WriteData(data);
			});
		}

		/// <inheritdoc/>
		public bool HasData => WrappedRun(() => _source?.HasData ?? false);

		/// <inheritdoc/>
		public bool IsReady => WrappedRun(() => _source?.IsReady ?? false);

		/// <inheritdoc/>
		public string ReadChunk()
		{
			return WrappedRun(() =>
			{
				var value = _source?.ReadChunk() ?? string.Empty;
				// Reads are logged after they return, so an empty chunk is logged as ''.
				AddLog($"READ CHUNK: \'{value}\'", alsoToConsole: false);
				return value;
			});
		}

		private T WrappedRun<T>(Func<T> funcToRun)
		{
			try
			{
				return funcToRun();
			}
			catch (Exception e)
			{
				AddLog(e.NiceLog(), alsoToConsole: false);
				// A bare throw rethrows the original exception with its stack trace kept.
				throw;
			}
		}

		private void WrappedRun(Action actionToRun)
		{
			try
			{
				actionToRun();
			}
			catch (Exception e)
			{
				AddLog(e.NiceLog(), alsoToConsole: false);
				throw;
			}
		}

		public List<string> Log => _log.GetLogs();
	}
}
