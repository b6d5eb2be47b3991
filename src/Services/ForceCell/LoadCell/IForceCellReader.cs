/*
 * Disposable, identified reader returning one force result per cancellable call.
 */
using System;
using System.Threading;

namespace Galroza.Services.ForceCell.LoadCell
{
	public interface IForceCellReader : IReaderIdentifier, IDisposable
	{
		ForceCellReadResult ReadForce(CancellationToken token);
		string UnderlyingReader { get; }
	}
}
