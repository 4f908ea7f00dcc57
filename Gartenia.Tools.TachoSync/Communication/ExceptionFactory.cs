using System;
using Gartenia.Api.FileExchange.Client.Client;

namespace Gartenia.Tools.TachoSync.Communication
{
    public static class ExceptionFactory
    {
        /// <summary>
        /// An error status (400 and above) or no response at all becomes an ApiException holding
        /// the status; a success gives null.
        /// </summary>
        public static Exception Handle(string methodName, IApiResponse response)
        {
            var status = (int?)response?.StatusCode ?? 0;

            if (status >= 400 || status == 0)
                return new ApiException(status, $"Error calling {methodName}: {status}");

            return null;
        }
    }
}
