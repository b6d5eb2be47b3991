/*
 * Opens the past-data hookup page through the given action and returns the guid and GALROZA code
 * from the redirect, throwing a token error when the redirect reports one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Services.DataSync.OAuth.Flow.NewUser;

namespace Galroza.Services.DataSync.OAuth.Flow.PastDataUserHookup
{
    public class PastDataUserHookupCodeReceiver : BrowserCodeReceiver
    {
        public PastDataUserHookupCodeReceiver(Action<string> openBrowser) : base(openBrowser)
        {
        }

        public Task<NewUserResponseUrl> ReceiveCodeAsync(PastDataUserHookupUrl request, CancellationToken token = default) =>
            ReceiveUserAsync(request, token);
    }
}
