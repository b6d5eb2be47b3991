/*
 * Holds the raw text or the error from one load-cell read. FromError leaves Result null and
 * FromResult leaves Diagnostics null.
 */
namespace Galroza.Services.ForceCell.LoadCell
{
    internal struct LoadCellReadResult
    {
        internal string Result { get; private set; }
        internal ReadError Error { get; private set; }
		internal string Diagnostics { get; private set; }

		/// <summary>
		/// Only Error is checked, so a FromResult value counts as successful even when its string
		/// is null.
		/// </summary>
		public bool WasSuccessful()
        {
            return Error == ReadError.None;
        }

        internal static LoadCellReadResult FromError(ReadError error, string diagnosticMessage)
        {
            return new LoadCellReadResult
            {
                Error = error,
                Diagnostics = diagnosticMessage,
            };
        }

        internal static LoadCellReadResult FromResult(string result)
        {
            return new LoadCellReadResult
            {
                Result = result,
                Error = ReadError.None
            };
        }
    }
}
