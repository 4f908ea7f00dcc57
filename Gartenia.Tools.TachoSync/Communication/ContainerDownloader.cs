/*
 * Downloads container files for each company of a TachoSync account into the account's download
 * path, resuming from offsets stored in the settings. DoWorkAsync checks that the path exists or
 * can be created and is writable, loads companies through CompanyLoader, wraps each in a
 * CompanyHelper and pages through its containers 200 at a time. CompanyHelper reads and writes the
 * offset directly in the account's CompanyOffsets, so each page moves the stored offset, and the
 * settings are saved after each company. Company directories and container filenames are checked
 * against their base folder before anything is written, and files that already exist are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Gartenia.Api.FileExchange.Client.Client;
using Gartenia.Api.FileExchange.Client.Api;
using Gartenia.Api.FileExchange.Client.Model;
using Gartenia.Tools.TachoSync.Models;
using Microsoft.Extensions.Logging;
using RestSharp;
using Directory = System.IO.Directory;

namespace Gartenia.Tools.TachoSync.Communication
{
    public class ContainerDownloader : ContainerWorker
    {
        private const int BulkSize = 200;

        private readonly ILogger logger;

        public ContainerDownloader(Settings settings, CancellationToken cancellationToken, ILoggerFactory loggerFactory) : base(settings, cancellationToken, loggerFactory)
        {
            logger = loggerFactory.CreateLogger<ContainerDownloader>();
        }

        private protected override async Task DoWorkAsync(TachoSyncAccountSettings account, ProxySettings proxySettings)
        {
            // A blank, uncreatable or unwritable path ends work for this account before any API
            // call.
            if (!IsPathValid(account?.DownloadPath?.Path, account.Name)) { return; }

            var companies = (await new CompanyLoader(CancellationToken, logger).GetCompanies(account, proxySettings))
                .Select(c => new CompanyHelper(account, c))
                .ToList();

            logger?.LogInformation("download starting");

            await DownloadAccount(account, proxySettings, companies);
        }

        private bool IsPathValid(string path, string accountName)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                logger?.LogInformation("{0}.{1} skipping {2} - download-path is empty", nameof(ContainerDownloader), nameof(DoWorkAsync), accountName ?? "[null]");
                return false;
            }

            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch
                {
                    logger?.LogWarning("{0}.{1} skipping {2} - invalid download-path ('{3}')",
                        nameof(ContainerDownloader), nameof(DoWorkAsync), accountName ?? "[null]", path);
                    return false;
                }
            }

            try
            {
                // Write probe: a one-byte file with a random name, deleted when closed; any
                // exception here, including failure to create it, is reported as missing
                // permission.
                using (var fs = File.Create(Path.Combine(path, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                    fs.Write(new byte[1], 0, 1);
                }
            }
            catch (Exception)
            {
                logger?.LogError("missing permission to write to download-path ('{0}')", path);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The returned object carries no data; the caller only awaits completion.
        /// </summary>
        private async Task<object> DownloadAccount(AccountSettings account, ProxySettings proxySettings, IEnumerable<CompanyHelper> companies)
        {
            var api = new ContainerApi(ApiHelper.BuildConfiguration(account.Credentials, proxySettings))
            {
                ExceptionFactory = ExceptionFactory.Handle
            };

            using (var wrapper = new ResiliencePipelineWrapper<ContainerSet>(CancellationToken, api,
                () => ApiHelper.BuildConfiguration(account.Credentials, proxySettings), logger))
            {
                foreach (var company in companies)
                {
                    if (CancellationToken.IsCancellationRequested) { break; }
                    if (company.IsFinished) { continue; }

                    await DownloadCompany(wrapper, api, company);

                    // Saving after each company persists the offsets written during its download,
                    // so progress of companies already handled survives a later cancellation or
                    // failure.
                    Settings.Save();
                }
            }

            return new object();
        }

        private async Task DownloadCompany(ResiliencePipelineWrapper<ContainerSet> wrapper, ContainerApi api, CompanyHelper company)
        {
            logger?.LogInformation("starting download of {0} at offset {1}", company.Token, company.Offset);

            var path = company.Directory;
            // The company directory can include the company token, so it is checked to resolve
            // inside the download path before being created.
            if (!IsInsideFolder(company.Account.DownloadPath.Path, path))
            {
                logger?.LogWarning("skipping {0} - invalid company directory ('{1}')", company.Token, path);
                return;
            }
            if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }

            do
            {
                var response = await wrapper.ExecuteAsync(() => api.GetCompaniesContainer(company.Ident, company.Offset,
                    BulkSize, null, null, Settings.ContainerFormat));

                if (response.Exception != null)
                {
                    if (response.Exception is ApiException apiException)
                    {
                        // 401 and 403 end this company's download with a specific message; any
                        // other error is logged generically. In both cases the offset stays where
                        // it was.
                        if (apiException.ErrorCode == (int)HttpStatusCode.Unauthorized ||
                            apiException.ErrorCode == (int)HttpStatusCode.Forbidden)
                        {
                            logger.LogError(apiException.ErrorCode == (int)HttpStatusCode.Unauthorized ? "invalid credentials" : "access denied - please contact our support team.");
                            return;
                        }
                    }
                    logger.LogError(response.Exception, "unknown API-error.");
                    return;
                }

                // A short page marks the company finished. Example: 450 containers from offset 0
                // arrive as 200, 200 and 50, and the third page finishes it. With exactly 400, a
                // third call returns no containers and the loop breaks before the offset is
                // touched.
                company.IsFinished = response.Result.Containers.Count != BulkSize;

                if (response.Result.Containers.Count == 0) { break; }

                // The next start position comes from the server's response, not from adding the
                // page size, and is written straight into the account settings.
                company.Offset = response.Result.Offset;

                foreach (var container in response.Result.Containers)
                {
                    var outputFile = Path.Combine(path, container.Filename);
                    if (!IsInsideFolder(path, outputFile))
                    {
                        logger?.LogWarning("skipping container with invalid filename ('{0}')", container.Filename);
                        continue;
                    }
                    // Files already on disk are kept, so a page fetched again never overwrites
                    // them.
                    if (File.Exists(outputFile)) { continue; }
                    using var fs = File.Create(outputFile);
                    fs.Write(container.BinaryData, 0, container.BinaryData.Length);
                }

                if (company.IsFinished) { break; }
            } while (!CancellationToken.IsCancellationRequested);

            logger?.LogInformation("download of {0} finished - new offset: {1}", company.Token, company.Offset);
        }

        /// <summary>
        /// Both paths are made absolute and given exactly one trailing separator, so a folder "/dl"
        /// does not match "/dl2/f": "/dl/" is not a prefix of "/dl2/f/". The candidate equal to the
        /// folder counts as inside; the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string candidate)
        {
            var baseFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var candidateFull = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return candidateFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        private class CompanyHelper
        {
            private readonly Models.Company company;

            internal TachoSyncAccountSettings Account { get; }

            internal string Ident => company.Ident;

            internal string Token => company.Token;

            /// <summary>
            /// Reads and writes go straight to the account's dictionary, relying on GetCompanies
            /// having added an entry for this company's Ident.
            /// </summary>
            internal int Offset { get => Account.CompanyOffsets[Ident]; set => Account.CompanyOffsets[Ident] = value; }

            internal bool IsFinished { get; set; }

            /// <summary>
            /// With more than one offset entry in the account, each company gets a subfolder named
            /// by its token; with one, files go directly into the download path. The count is of
            /// dictionary entries, which can include companies from earlier runs.
            /// </summary>
            internal string Directory =>  Account.CompanyOffsets.Count > 1 ? Path.Combine(Account.DownloadPath.Path, Token) : Account.DownloadPath.Path;

            internal CompanyHelper(TachoSyncAccountSettings account, Models.Company company)
            {
                Account = account;
                this.company = company;
            }
        }
    }
}
