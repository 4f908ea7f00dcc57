using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Gartenia.Tools.TachoSync.Models;
using Microsoft.Extensions.Logging;

namespace Gartenia.Tools.TachoSync.Communication
{
    /// <summary>
    /// Base of the download and upload runs: does the work of each configured account in turn.
    /// </summary>
    public abstract class ContainerWorker
    {
        private readonly ILogger logger;

        protected Settings Settings { get; }

        protected CancellationToken CancellationToken { get; }

        protected ContainerWorker(Settings settings, CancellationToken cancellationToken, ILoggerFactory loggerFactory)
        {
            Settings = settings;
            CancellationToken = cancellationToken;
            logger = loggerFactory.CreateLogger<ContainerWorker>();
        }

        /// <summary>
        /// Accounts not reached before cancellation are left out.
        /// </summary>
        public async Task RunAsync()
        {
            foreach (var account in Settings.AccountSettings)
            {
                if (CancellationToken.IsCancellationRequested) { break; }

                using (logger.BeginScope(new Dictionary<string, object> { { "username", account.Name } }))
                {
                    await DoWorkAsync(account, Settings.ProxySettings);
                }
            }
        }

        private protected abstract Task DoWorkAsync(TachoSyncAccountSettings account, ProxySettings proxySettings);
    }
}
