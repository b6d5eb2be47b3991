namespace Galroza.Services.DataSync.Queue.MessageContents
{
    /// <summary>The JSON body carried in a queue message's Value.</summary>
    public interface IMessageContents
    {
    }
}
