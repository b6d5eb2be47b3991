/*
 * Stores a decimal position under an integer index.
 */
namespace Galroza.Services.ForceCell.Scx11
{
	public interface ISetIndexedPosition
	{
		void SetIndexedPosition(int index, decimal position);
	}
}
