/*
 * Turns a remembered source string into a connector pair, and checks whether it is valid.
 */
namespace Galroza.Services.ForceCell.RememberedSource
{
	public interface IRememberedSourceParser
	{
		HardwareConnectorSourcePair ParseRememberedSource(string rememberedSource);

		bool IsSourceValid(string rememberedSource);
	}
}
