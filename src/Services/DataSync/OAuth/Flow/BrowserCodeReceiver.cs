using System;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Services.DataSync.OAuth.Flow.NewUser;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;

namespace Galroza.Services.DataSync.OAuth.Flow
{
    /// <summary>
    /// Waits on a loopback address for the cloud's redirect, like Google's local-server receiver, but shows the cloud's
    /// page through the given action (the program's embedded browser) instead of the system browser.
    /// </summary>
    public class BrowserCodeReceiver : LocalServerCodeReceiver
    {
        private readonly Action<string> _openBrowser;

        public BrowserCodeReceiver(Action<string> openBrowser)
        {
            _openBrowser = openBrowser;
        }

        protected override bool OpenBrowser(string url)
        {
            if (_openBrowser == null)
            {
                return false;
            }

            _openBrowser(url);
            return true;
        }

        /// <summary>
        /// Points the request's redirect at this receiver's loopback address, so the cloud returns
        /// to where it listens.
        /// </summary>
        protected async Task<NewUserResponseUrl> ReceiveUserAsync(AuthorizationCodeRequestUrl request, CancellationToken token)
        {
            request.RedirectUri = RedirectUri;
            var response = await ReceiveCodeAsync(request, token).ConfigureAwait(false);
            // An error in the redirect becomes a TokenResponseException instead of a user
            // response.
            if (response.Error != null)
            {
                throw new TokenResponseException(new TokenErrorResponse(response));
            }

            return new NewUserResponseUrl(response);
        }
    }
}
