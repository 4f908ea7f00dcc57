/*
 * Fetches an account's companies from the file-exchange API in pages of 50 and returns them as
 * Company models. GetCompanies calls the private paging method, then, for TachoSync accounts, adds
 * an offset of 0 to CompanyOffsets for each company that has no entry yet, so a later download has
 * a starting position. The paging loop runs inside a resilience wrapper that is given a factory
 * for rebuilding the API configuration. Cancellation before the start, an exception or a non-OK or
 * empty response all end in an empty sequence, with the failure logged rather than thrown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Gartenia.Api.FileExchange.Client.Api;
using Gartenia.Tools.TachoSync.Models;
using Microsoft.Extensions.Logging;

namespace Gartenia.Tools.TachoSync.Communication
{
    public class CompanyLoader
    {
        /// <summary>
        /// Page size for the company request; the loop keeps asking while a page comes back exactly
        /// this full.
        /// </summary>
        private const int BulkSize = 50;

        private readonly ILogger logger;
        private readonly CancellationToken cancellationToken;

        public CompanyLoader(CancellationToken cancellationToken, ILogger logger)
        {
            this.logger = logger;
            this.cancellationToken = cancellationToken;
        }


        public async Task<List<Company>> GetCompanies(AccountSettings account, ProxySettings proxySettings)
        {
            var companies = (await GetCompaniesAsync(account, proxySettings)).ToList();
            // Only TachoSync settings hold offsets; existing entries are left untouched, so
            // reloading companies never resets download progress.
            if (account is TachoSyncAccountSettings tsSettings)
            {
                foreach (var company in companies)
                {
                    if (!tsSettings.CompanyOffsets.ContainsKey(company.Ident))
                    {
                        tsSettings.CompanyOffsets.Add(company.Ident, 0);
                    }
                }
            }

            return companies;
        }

        private async Task<IEnumerable<Company>> GetCompaniesAsync(AccountSettings account, ProxySettings proxySettings)
        {
            if (cancellationToken.IsCancellationRequested) { return Enumerable.Empty<Company>(); }

            // Both the offset and the accumulated list live outside the delegate, so they keep
            // their values across every run of it.
            var offset = 0;
            var apiCompanies = new List<Api.FileExchange.Client.Model.Company>();

            var api = new CompanyApi(ApiHelper.BuildConfiguration(account.Credentials, proxySettings))
            {
                ExceptionFactory = ExceptionFactory.Handle
            };

            using (logger.BeginScope(new Dictionary<string, object>
                { { "username", api.Configuration.Username } }))
            using (var wrapper =
                new ResiliencePipelineWrapper<Api.FileExchange.Client.Client.ApiResponse<List<Api.FileExchange.Client.Model.Company>>>(
                    cancellationToken,
                    api,
                    () => ApiHelper.BuildConfiguration(account.Credentials, proxySettings), logger))
            {
                var response = await wrapper.ExecuteAsync(() =>
                {
                    Api.FileExchange.Client.Client.ApiResponse<List<Api.FileExchange.Client.Model.Company>> resp = null;
                    // Example with 120 companies: offsets 0, 50 and 100 return 50, 50 and 20
                    // items, and the loop stops on the short page. With exactly 100, a third call
                    // at offset 100 returns an empty page that ends it.
                    do
                    {
                        resp = api.GetCompaniesWithHttpInfo(
                                            null,
                                            null,
                                            offset,
                                            BulkSize
                        );
                        apiCompanies.AddRange(resp.Data);
                        offset += BulkSize;
                    } while (resp.StatusCode == HttpStatusCode.OK && resp.Data.Count == BulkSize);

                    return resp;
                });

                // The error branches fall through to the empty result at the end of the method.
                if (response.Exception != null)
                {
                    logger?.LogError(response.Exception, "error calling {0}", nameof(api.GetCompanyIdents));
                }
                else if (response.Result?.Data == null || response.Result?.StatusCode != HttpStatusCode.OK)
                {
                    logger?.LogError("{0} answered with status-code {1} - please contact our support-team if this problem persists.",
                        nameof(api.GetCompanyIdents), response.Result?.StatusCode.ToString() ?? "[null]");
                }
                else
                {
                    // Built from every page gathered in apiCompanies, not only from the last
                    // response.
                    return apiCompanies.Select(o => new Company(o.Ident, o.Token));
                }
            }

            return Enumerable.Empty<Company>();
        }
    }
}
