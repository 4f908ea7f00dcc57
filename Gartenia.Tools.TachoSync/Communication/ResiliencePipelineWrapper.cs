using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Gartenia.Api.FileExchange.Client.Client;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;

namespace Gartenia.Tools.TachoSync.Communication
{
    /// <summary>
    /// Holds the source whose cancel stops every pipeline, whatever its result type.
    /// </summary>
    public abstract class ResiliencePipelineWrapper
    {
        public static CancellationTokenSource CancellationTokenSource { get; set; }
    }

    /// <summary>
    /// Runs api calls with retries: failures without a response or with a 5xx status are tried
    /// again a few times; a 401 rebuilds the api's configuration once (which reads the token
    /// afresh) and tries again; other errors are not retried. The api's exception is returned in
    /// the outcome, never thrown.
    /// </summary>
    public class ResiliencePipelineWrapper<T> : ResiliencePipelineWrapper, IDisposable
    {
        private const int MaxRetryAttempts = 3;

        private readonly CancellationTokenSource linkedSource;
        private readonly ResiliencePipeline<T> pipeline;

        public ResiliencePipelineWrapper(CancellationToken cancellationToken, ApiAccessor api, Func<Configuration> configurationFactory, ILogger logger)
        {
            linkedSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken,
                CancellationTokenSource?.Token ?? CancellationToken.None);

            pipeline = new ResiliencePipelineBuilder<T>()
                .AddRetry(new RetryStrategyOptions<T>
                {
                    MaxRetryAttempts = MaxRetryAttempts,
                    BackoffType = DelayBackoffType.Constant,
                    Delay = TimeSpan.FromSeconds(1),
                    ShouldHandle = args => new ValueTask<bool>(args.Outcome.Exception is ApiException e &&
                        (e.ErrorCode == 0 || e.ErrorCode >= 500 || (e.ErrorCode == (int)HttpStatusCode.Unauthorized && args.AttemptNumber == 0))),
                    OnRetry = args =>
                    {
                        logger?.LogWarning(args.Outcome.Exception, "api-call failed - retry {0} of {1}", args.AttemptNumber + 1, MaxRetryAttempts);

                        if (((ApiException)args.Outcome.Exception).ErrorCode == (int)HttpStatusCode.Unauthorized)
                            api.Configuration = configurationFactory();

                        return default;
                    }
                })
                .Build();
        }

        public async Task<Outcome<T>> ExecuteAsync(Func<T> action)
        {
            var context = ResilienceContextPool.Shared.Get(linkedSource.Token);

            try
            {
                return await pipeline.ExecuteOutcomeAsync((ctx, state) =>
                {
                    try
                    {
                        ctx.CancellationToken.ThrowIfCancellationRequested();
                        return new ValueTask<Outcome<T>>(Outcome.FromResult(state()));
                    }
                    catch (Exception e)
                    {
                        return new ValueTask<Outcome<T>>(Outcome.FromException<T>(e));
                    }
                }, context, action);
            }
            finally
            {
                ResilienceContextPool.Shared.Return(context);
            }
        }

        public void Dispose()
        {
            linkedSource.Dispose();
        }
    }
}
