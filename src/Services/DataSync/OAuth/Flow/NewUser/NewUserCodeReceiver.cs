/*
 * Opens a new-user sign-up page through the given action and returns the guid and GALROZA code
 * from the redirect, throwing when the redirect reports an error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galroza.Services.DataSync.OAuth.Flow.NewUser
{
    public class NewUserCodeReceiver : BrowserCodeReceiver
    {
        public NewUserCodeReceiver(Action<string> openBrowser) : base(openBrowser)
        {
        }

        public Task<NewUserResponseUrl> ReceiveCodeAsync(NewUserRequestUrl request, CancellationToken token = default) =>
            ReceiveUserAsync(request, token);
    }
}
