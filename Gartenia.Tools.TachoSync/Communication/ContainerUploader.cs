using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gartenia.Api.FileExchange.Client.Api;
using Gartenia.Api.FileExchange.Client.Model;
using Gartenia.Tools.TachoSync.Models;
using Gartenia.Tools.TachoSync.SmartStick;
using Microsoft.Extensions.Logging;
using Directory = System.IO.Directory;

namespace Gartenia.Tools.TachoSync.Communication
{
    /// <summary>
    /// Uploads the files of each account's upload paths, and the files read from a SmartStick,
    /// under the account's fallback company.
    /// </summary>
    public class ContainerUploader : ContainerWorker
    {
        private readonly ILogger logger;

        public ContainerUploader(Settings settings, CancellationToken cancellationToken, ILoggerFactory loggerFactory) : base(settings, cancellationToken, loggerFactory)
        {
            logger = loggerFactory.CreateLogger<ContainerUploader>();
        }

        /// <summary>
        /// Every file directly in a non-empty upload path is sent and deleted once it arrived; a
        /// file that failed stays, so the next run tries it again.
        /// </summary>
        private protected override async Task DoWorkAsync(TachoSyncAccountSettings account, ProxySettings proxySettings)
        {
            foreach (var path in account.UploadPaths.Select(o => o.Path).Where(o => !string.IsNullOrWhiteSpace(o)))
            {
                if (!Directory.Exists(path))
                {
                    logger?.LogWarning("skipping upload-path '{0}' - it does not exist", path);
                    continue;
                }

                logger?.LogInformation("upload of '{0}' starting", path);

                var files = Directory.GetFiles(path).Select(f => new SmartStickFile { Name = Path.GetFileName(f), Data = File.ReadAllBytes(f) });

                await UploadAsync(account, proxySettings, files, file => File.Delete(Path.Combine(path, file.Name)));
            }
        }

        /// <summary>
        /// Returns the files that could not be uploaded.
        /// </summary>
        public Task<IEnumerable<SmartStickFile>> UploadSmartStickAsync(AccountSettings account, ProxySettings proxySettings, IEnumerable<SmartStickFile> files)
        {
            return UploadAsync(account, proxySettings, files, null);
        }

        private async Task<IEnumerable<SmartStickFile>> UploadAsync(AccountSettings account, ProxySettings proxySettings, IEnumerable<SmartStickFile> files, System.Action<SmartStickFile> uploaded)
        {
            var failed = new List<SmartStickFile>();
            var api = new ContainerApi(ApiHelper.BuildConfiguration(account.Credentials, proxySettings))
            {
                ExceptionFactory = ExceptionFactory.Handle
            };

            using (var wrapper = new ResiliencePipelineWrapper<SmartStickFile>(CancellationToken, api,
                () => ApiHelper.BuildConfiguration(account.Credentials, proxySettings), logger))
            {
                foreach (var file in files)
                {
                    // A cancelled run fails each remaining file, so none of them is dropped.
                    var response = await wrapper.ExecuteAsync(() =>
                    {
                        api.UploadContainer(account.FallbackCompanyIdent, new Container { Filename = file.Name, BinaryData = file.Data });
                        return file;
                    });

                    if (response.Exception != null)
                    {
                        logger?.LogError(response.Exception, "upload of {0} failed", file.Name);
                        failed.Add(file);
                    }
                    else
                    {
                        logger?.LogInformation("uploaded {0}", file.Name);
                        uploaded?.Invoke(file);
                    }
                }
            }

            return failed;
        }
    }
}
