/*
 * Retries HTTP sends, giving each attempt its own timeout. Each attempt gets a token source linked
 * to the caller's token and cancelled after the request's stored timeout or DefaultTimeout. An
 * attempt ended by that timeout, or failing with the connection message, is retried after
 * WaitTime, up to MaxRetries times in all. Cancellation by the caller is rethrown at once.
 * HttpRequestExtensions keep the per-request timeout in the request's Properties.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.SystemUpdatePlugin.GeneralService
{
    using System;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    public class TimeoutHandler : DelegatingHandler
    {
        /// <summary>
        /// Both catch branches share this count of extra attempts, so with 3 a request is sent at
        /// most 4 times.
        /// </summary>
        private int MaxRetries;
        private int WaitTime;
        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(90);
        public TimeoutHandler(HttpMessageHandler innerHandler, int maxRetries = 3, int waitSeconds = 0) : base(innerHandler)
        {
            this.MaxRetries = maxRetries;
            this.WaitTime = waitSeconds * 1000;
        }
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var nRetry = 0;
            while (true)
            {
                // When no timeout applies the source is null, so using skips disposal and the send
                // uses the caller's token alone.
                using (var cancellationTokenSource = GetCancellationTokenSource(request, cancellationToken))//a new timeout for each attempt
                {

                    try
                    {

                        return await base.SendAsync(request, cancellationTokenSource?.Token ?? cancellationToken);

                    }
                    catch (OperationCanceledException)
                    {
                        // The caller's token is not cancelled, so the cancellation came from this
                        // attempt's timeout and may be retried.
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            //Task Timeout
                            if (nRetry++ < MaxRetries)
                            {
                                Logger.Log(Logger.LogSeverity.Info, string.Format("Downloading  {0} time out. Retry {1} times", request.RequestUri, nRetry));
                                if (await Wait(WaitTime))
                                    continue;
                            }
                        }
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Only failures whose message starts with this text are retried; every
                        // other exception propagates unchanged.
                        if (ex.Message.StartsWith("WinHttpException: A connection with the server could not be established"))
                        {
                            //Read stream data Timeout
                            if (nRetry++ < MaxRetries)
                            {
                                Logger.Log(Logger.LogSeverity.Info, string.Format("Downloading {0} reading stream time out.", request.RequestUri));
                                if (await Wait(WaitTime))
                                {
                                    continue;
                                }
                            }
                        }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Always returns true, so a retry always follows the delay. A value of 0 skips the delay,
        /// and the delay does not observe the caller's token.
        /// </summary>
        private async Task<bool> Wait(int WaitTime)
        {
            if (WaitTime > 0)
            {
                await Task.Delay(WaitTime);
            }
            return true;
        }
        private CancellationTokenSource GetCancellationTokenSource(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A timeout stored by SetTimeout overrides DefaultTimeout, and InfiniteTimeSpan
            // disables the per-attempt limit.
            var timeout = request.GetTimeout() ?? DefaultTimeout;

            if (timeout == Timeout.InfiniteTimeSpan)
            {
                // No need to create a CTS if there's no timeout
                return null;
            }
            else
            {
                var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                cts.CancelAfter(timeout);
                return cts;
            }
        }
    }
    public static class HttpRequestExtensions
    {
        private static readonly string TimeoutPropertyKey = "RequestTimeout";

        public static void SetTimeout(this HttpRequestMessage request, TimeSpan? timeout)
        {
            if (request == null) throw new ArgumentNullException("request");

            // Storing null leaves a null entry, which GetTimeout treats as unset, so
            // DefaultTimeout applies.
            request.Properties[TimeoutPropertyKey] = timeout;
        }

        public static TimeSpan? GetTimeout(this HttpRequestMessage request)
        {
            if (request == null) throw new ArgumentNullException("request");

            object value = null;
            if (request.Properties.TryGetValue(TimeoutPropertyKey, out value) &&
                value is TimeSpan)
            {
                return (TimeSpan?)value;
            }
            return null;
        }
    }
}
