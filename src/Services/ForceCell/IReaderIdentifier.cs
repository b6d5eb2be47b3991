/*
 * Anything that exposes a text identifier for its reader.
 */
namespace Galroza.Services.ForceCell
{
	public interface IReaderIdentifier
	{
		string ReaderIdentifier { get; }
	}
}
