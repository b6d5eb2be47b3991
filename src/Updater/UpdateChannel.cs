/*
 * One entry of the update channel list, looked up by Id.
 */
namespace Galroza.Updater
{
	public class UpdateChannel
	{
		public string Id { get; set; }
		public string Url { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
	}
}
