/*
 * Supplies a version asynchronously, with support for cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Updater
{
	public interface IVersionClient
	{
		Task<Version> GetVersion(CancellationToken token);
	}
}
