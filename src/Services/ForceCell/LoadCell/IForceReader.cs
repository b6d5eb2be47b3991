/*
 * Low-level cancellable load cell read, plus the description and identifier of its source.
 */
using System;
using System.Threading;

namespace Galroza.Services.ForceCell.LoadCell
{
	internal interface IForceReader : IDisposable
	{
		LoadCellReadResult Read(CancellationToken token);
		string SourceDescription { get; }
		string SourceIdentifier { get; }
	}
}
