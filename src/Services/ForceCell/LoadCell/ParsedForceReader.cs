/*
 * Combines a raw force reader with a parser. A cancelled token, a reader exception or a failed
 * read with a hardware-class error becomes a failure result; every other read result, successful
 * or not, is passed to the parser.
 */
using System;
using System.Threading;
using Galroza.Services.ForceCell.Jank;
using Galroza.Util.Extensions;

namespace Galroza.Services.ForceCell.LoadCell
{
  public class ParsedForceReader : LoggerAwareBase, IForceCellReader, IReaderIdentifier, IDisposable
  {
    private readonly IForceReader _reader;
    private readonly IForceParser _parser;
    /// <summary>
    /// Counts logged reading exceptions; it is passed by reference to AddLogLine together with the
    /// MaxNumLogsPerType cap.
    /// </summary>
    private int _numReadingExceptions;
    private const int MaxNumLogsPerType = 15;

    internal ParsedForceReader(
      IForceReader reader,
      IForceParser parser,
      IJankLogger logger)
      : base(logger)
    {
      this._reader = reader;
      this._parser = parser;
      this.LogLinePrefix = "[ParsedForceReader(" + this._reader.GetType().Name + "," + this._parser.GetType().Name + ")]";
    }

    public ForceCellReadResult ReadForce(CancellationToken token)
    {
      LoadCellReadResult loadCellReadResult;
      try
      {
        // Cancellation is checked before reading, so a cancelled token never touches the reader.
        if (token.IsCancellationRequested)
          return ForceCellReadResult.FromCancellation();
        loadCellReadResult = this._reader.Read(token);
      }
      catch (Exception ex)
      {
        this.AddLogLine("Got an exception when trying to read force from source: " + ex.Message + "\n\n" + ex.NiceLog(), ref this._numReadingExceptions, MaxNumLogsPerType);
        this.MarkLogInteresting();
        return ForceCellReadResult.FromException(ex);
      }
      // Failed reads whose error is not a hardware error still go to the parser.
      if (!loadCellReadResult.WasSuccessful() && loadCellReadResult.Error.IsHardwareError())
        return ForceCellReadResult.FromReadError(loadCellReadResult.Error, loadCellReadResult.Diagnostics);
      return this._parser.ParseForce(loadCellReadResult, token);
    }

    public string UnderlyingReader => "Data Source: " + this._reader.SourceDescription + ", Reader: " + this._reader.GetType().Name + ", Parser: " + this._parser.GetType().Name;

    /// <summary>
    /// Combines the source identifier with the reader and parser type names, so the same source
    /// read in another way yields a different identifier.
    /// </summary>
    public string ReaderIdentifier => this._reader.SourceIdentifier + "|" + this._reader.GetType().Name + ":" + this._parser.GetType().Name;

    public void Dispose() => this._reader.Dispose();
  }
}
