/*
 * Makes concurrent requests for the same URL and file name share one HTTP transfer, and blocks
 * each caller until that transfer ends. DownloadFileParallel registers a DownloadTask with the
 * singleton DownloadTaskProgressManager. The manager either starts DownloadFileAsync for the task
 * or hands back the equal task already running, and each caller adds its own progress reporter and
 * AutoResetEvent. DownloadFileAsync writes to a .tempdownload file, resumes it with a Range
 * request, retries read timeouts and renames the file on success. When the transfer ends, every
 * waiting event is set; callers detach in turn, and Remove cancels and drops the task once none
 * remains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Utilities.Services.Wrappers.Network;


namespace Evritra.Modern.Plugins.SystemUpdatePlugin.GeneralService
{
    public class DownloadManager
    {
        /// <summary>
        /// Returns the shared task's IsCompleted once the wait ends. The wait ends when the
        /// download finishes or fails, or when this caller's token is cancelled, so a cancelled
        /// caller gets false unless the transfer had already completed. Any exception during
        /// registration or waiting is logged and also yields false.
        /// </summary>
        public bool DownloadFileParallel(string url, string fileName, IProgress<double> progress, CancellationToken token)
        {
            // Sets TLS 1.2 process-wide through ServicePointManager, so it applies to every
            // connection opened afterwards, not only this download.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            var isCompleted = false;
            var downloadTask = new DownloadTask(url, fileName);
            var downloadTaskProgress = DownloadTaskProgressManager.GetInstance();
            var agent = new NetworkAgent();
            // A freshly built task has no handler, so ReportProgress is always attached here. If
            // Add returns an already registered task, this object is dropped, and the shared task
            // keeps the handler its first caller attached.
            if (downloadTask.ProgressChanged == null)
            {
                downloadTask.ProgressChanged += ReportProgress;
            }

            // Bound to the task created here, before Add may swap in a registered one.
            // Agent_NetworkChanged cancels the download when connectivity is not Internet.
            agent.NetworkChanged += downloadTask.Agent_NetworkChanged;
            // Starts unsignaled and is this caller's only wake-up: the token registration sets it
            // on cancellation, and the manager sets it when the download ends.
            var _event = new AutoResetEvent(false);
            var registration = token.Register(() => { _event.Set(); });
            try
            {
                // Add returns either this task, now registered and started, or the equal task
                // already running with this caller's reporter and event appended. The variable
                // must switch to it so the result and the cleanup act on the shared task.
                downloadTask = downloadTaskProgress.Add(downloadTask, progress, token, _event);
                // Waits without a timeout. An AutoResetEvent set before this point stays signaled,
                // so a download that ended during Add does not leave the caller hanging.
                _event.WaitOne();

                isCompleted = downloadTask.IsCompleted;

            }
            catch (Exception)
            {
                Logger.Log(Logger.LogSeverity.Error, "Error in DownloadFileParallel.");
            }
            finally
            {
                agent.NetworkChanged -= downloadTask.Agent_NetworkChanged;
                lock (downloadTask.ThisLock)
                {
                    // Leaves the shared task: the other callers keep waiting for it and keep its progress.
                    downloadTask.SignalEvents.Remove(_event);
                    downloadTask.ProgressProvider.Remove(progress);
                    // With this caller's event removed, a count of zero means nobody else waits,
                    // so the progress fan-out is detached; otherwise the remaining callers keep
                    // receiving reports.
                    if (downloadTask.ProgressChanged != null && downloadTask.SignalEvents.Count == 0)
                    {
                        downloadTask.ProgressChanged -= ReportProgress;
                    }
                }

                // Does nothing while other callers' events remain; for the last caller it cancels
                // the task's token source and drops the task from the shared list.
                downloadTaskProgress.Remove(downloadTask);
                registration.Dispose();
                _event.Dispose();
            }

            Logger.Log(isCompleted ? Logger.LogSeverity.Info : Logger.LogSeverity.Warning,
                string.Format("The download result of {0} was {1}.", Path.GetFileName(fileName), isCompleted));
            return isCompleted;
        }
        /// <summary>
        /// Forwards one progress value to every reporter of the task. It holds the task lock so Add
        /// or a leaving caller cannot change the list during the loop, and it skips null reporters.
        /// </summary>
        private static void ReportProgress(DownloadTask task, double value)
        {
            lock (task.ThisLock)
            {
                foreach (var p in task.ProgressProvider)
                {
                    p?.Report(value);
                }
            }
        }

    }
    /// <summary>
    /// Matches tasks by Url and FileName through the == operator and XORs both hashes, so the
    /// manager's lookup finds a running task from a freshly built one. A null Url or FileName makes
    /// GetHashCode throw.
    /// </summary>
    public class DownloadTaskComparer : IEqualityComparer<DownloadTask>
    {
        public bool Equals(DownloadTask x, DownloadTask y)
        {
            return x == y;
        }

        public int GetHashCode(DownloadTask obj)
        {
            return obj.Url.GetHashCode() ^ obj.FileName.GetHashCode();
        }
    }
    /// <summary>
    /// One download, identified by Url and FileName and shared by every caller requesting that
    /// pair; its reporter and event lists are changed under ThisLock.
    /// </summary>
    public class DownloadTask
    {
        /// <summary>
        /// Holds one entry per waiting caller, appended by Add and removed by that caller on
        /// leaving; entries may be null.
        /// </summary>
        public List<IProgress<double>> ProgressProvider { get; set; } = new List<IProgress<double>>();
        /// <summary>
        /// Holds one event per waiting caller; its count decides whether a cancellation or Remove
        /// ends the download for everyone.
        /// </summary>
        public List<AutoResetEvent> SignalEvents { get; set; } = new List<AutoResetEvent>();

        /// <summary>
        /// DownloadFileAsync observes this source's token. It is cancelled on network loss, by the
        /// first caller's token while that caller waits alone, or by Remove when the last caller
        /// leaves.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; set; } = new CancellationTokenSource();
        public CancellationToken CancellationToken { get; set; }
        public readonly object ThisLock = new object();
        public DownloadTask(string url, string filename)
        {
            Url = url;
            FileName = filename;
        }


        /// <summary>
        /// Ignores the event arguments and asks a new NetworkAgent for the current connectivity.
        /// Any result other than Internet cancels the shared token source, which stops the download
        /// for every caller of this task.
        /// </summary>
        public void Agent_NetworkChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            var agent = new NetworkAgent();
            NetworkConnectivity isConnected = agent.GetNetworkConnectivity();
            if (isConnected == NetworkConnectivity.Internet)
            {
                return;
            }
            Logger.Log(Logger.LogSeverity.Warning,
                string.Format("Download task {0} cancelled due to internet corrupted.", Url));
            CancellationTokenSource.Cancel();
        }

        public string Url { get; }
        public string FileName { get; }
        private double _progress = 0;

        public ProgressChanged ProgressChanged;
        public double Progress
        {
            get
            {
                return _progress;
            }
            // Raises ProgressChanged before marking completion. Any value of 100 or more sets
            // IsCompleted, and nothing here clears it again.
            set
            {
                _progress = value;
                ProgressChanged?.Invoke(this, _progress);
                if (_progress >= 100.000d)
                {
                    IsCompleted = true;
                }
            }
        }

        public bool IsCompleted { get; set; }

        /// <summary>
        /// Two tasks are equal when both Url and FileName match as ordinal strings. Because of the
        /// null-conditionals, two nulls are equal, and so are null and a task whose Url and
        /// FileName are both null.
        /// </summary>
        public static bool operator ==(DownloadTask task1, DownloadTask task2)
        {
            if (task1?.Url == task2?.Url && task1?.FileName == task2?.FileName)
            {
                return true;
            }

            return false;
        }

        public static bool operator !=(DownloadTask task1, DownloadTask task2)
        {
            return !(task1 == task2);
        }
        public bool Contains(DownloadTask task)
        {
            return task.Url == Url && task.FileName != FileName;
        }
        public override int GetHashCode()
        {
            return Url.GetHashCode() ^ FileName.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is DownloadTask && this == (obj as DownloadTask);
        }
    }

    /// <summary>
    /// Keeps a singleton registry of running downloads. Add starts or joins a task, while the
    /// download's own end and Remove take it out, and thisLock serializes changes to the shared
    /// list.
    /// </summary>
    internal class DownloadTaskProgressManager
    {
        private static DownloadTaskProgressManager _downloadTaskProgress = new DownloadTaskProgressManager();

        /// <summary>
        /// Add checks for an equal task under thisLock before inserting, so at most one entry
        /// exists per Url and FileName pair.
        /// </summary>
        private static List<DownloadTask> DownloadingTasks { get; set; } = new List<DownloadTask>();
        public readonly object thisLock = new object();

        private DownloadTaskProgressManager()
        {

        }
        public static DownloadTaskProgressManager GetInstance()
        {
            return _downloadTaskProgress;
        }

        private static bool Contains(DownloadTask task)
        {
            return DownloadingTasks.Contains(task, new DownloadTaskComparer());
        }

        /// <summary>
        /// Each pass of the loop builds a new HttpClient whose TimeoutHandler gives every send a
        /// 90-second limit and up to 3 resends 15 seconds apart, then streams the body into the
        /// temp file. A TimeoutException while reading starts another pass, and each pass resumes
        /// from whatever the temp file holds. Any other exit ends the loop, and callers learn the
        /// result through task.IsCompleted and the set events.
        /// </summary>
        private async Task<bool> DownloadFileAsync(string url, string fileName, CancellationToken token)
        {

            var isDownloaded = false;
            const int MAX_RETRIES = 3;
            const int MAX_WAIT = 15;
            var nRetry = 0;
            // Add inserts the task into the list before starting this method, so this returns that
            // registered instance, whose Progress and IsCompleted the callers read.
            var task = GetDownloadTask(new DownloadTask(url, fileName));
            var extension = Path.GetExtension(fileName);
            // Swaps only the extension, so pkg.zip becomes pkg.tempdownload. Every pass and call
            // looks for the same name, which lets an interrupted download resume.
            var tempFileName = Path.ChangeExtension(fileName, ".tempdownload");
            while (true)
            {
                var retry = false;
                try
                {

                    var innerHandler = new HttpClientHandler();
                    TimeoutHandler httpMessageHandler = new TimeoutHandler(innerHandler, MAX_RETRIES, MAX_WAIT)
                    {
                        DefaultTimeout = TimeSpan.FromSeconds(90),
                        InnerHandler = new HttpClientHandler(),
                    };

                    using (var client = new HttpClient(httpMessageHandler))
                    {
                        // Turns off HttpClient's own limit, so only the handler's per-attempt
                        // timeout governs sending, and ReadAsyncWithTimeout bounds the body reads.
                        client.Timeout = Timeout.InfiniteTimeSpan;
                        long bytesRead = 0;

                        // A leftover temp file means part of the body is already on disk, so the
                        // request asks for the rest; for example, a 1,000,000-byte file gives
                        // "Range: bytes=1000000-".
                        if (File.Exists(tempFileName))
                        {
                            var file = new FileInfo(tempFileName);
                            bytesRead = file.Length;
                            client.DefaultRequestHeaders.Range = new System.Net.Http.Headers.RangeHeaderValue(bytesRead, null)
                            {
                                Unit = "bytes"
                            };
                        }
                        var requestMessage = new HttpRequestMessage { Version = HttpVersion.Version11, Method = HttpMethod.Get, RequestUri = new Uri(url) };
                        // ResponseHeadersRead returns as soon as the headers arrive, so the body
                        // is read in chunks below rather than buffered whole.
                        var response = await client.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, token);

                        if (!response.IsSuccessStatusCode)
                        {
                            // The message carries the status name, such as
                            // RequestedRangeNotSatisfiable for a 416 reply; the catch below looks
                            // for that text.
                            throw new Exception(string.Format("The request returned with HTTP status code {0}", response.StatusCode));
                        }
                        // Only a 206 reply honours the range and is appended. Any other success
                        // status rewrites the file from the start, because File.Create truncates
                        // it.
                        if (File.Exists(tempFileName) && response.StatusCode == HttpStatusCode.PartialContent)
                        {
                            isDownloaded = await DownloadToExistedFile(task, tempFileName, response, bytesRead, token);

                        }
                        else
                        {
                            isDownloaded = await DownloadToNewFile(task, tempFileName, response, token);

                        }
                        // File.Move does not overwrite, so an existing target is deleted first. An
                        // incomplete result leaves the temp file in place for a later resume.
                        if (isDownloaded)
                        {

                            if (File.Exists(fileName))
                            {
                                File.Delete(fileName);
                            }
                            File.Move(tempFileName, fileName);
                        }
                    }

                    // A pass that ends without an exception stops the loop even when the body was
                    // short, because the read methods report cancellation and other failures by
                    // returning false.
                    break;

                }
                catch (Exception ex)
                {
                    if (ex is TimeoutException)
                    {
                        // Before the increment nRetry is 0, 1 and 2, so three timeouts each start
                        // a new pass and the fourth is logged and ends the loop. Setting retry to
                        // true keeps the finally block from releasing the task.
                        if (nRetry++ < MAX_RETRIES)
                        {
                            Logger.Log(Logger.LogSeverity.Info, string.Format("Downloading {0} time out. Retry {1} times", Path.GetFileName(fileName), nRetry));
                            retry = true;
                            continue;
                        }

                        Logger.Log(Logger.LogSeverity.Info, string.Format("Downloading {0} time out. ", Path.GetFileName(fileName)));
                    }
                    else if (ex is OperationCanceledException)
                    {
                        Logger.Log(Logger.LogSeverity.Info, string.Format("Downloading {0} cancelled.", Path.GetFileName(fileName)));
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Error, string.Format("Error downloading file. \n {0} \n InnerException: \n {1}", ex.Message, ex.InnerException?.Message));

                    }
                    // A 416 means the current temp file cannot be resumed, so it is deleted and a
                    // later call starts from zero.
                    if (ex.Message.Contains("RequestedRangeNotSatisfiable") && File.Exists(tempFileName))
                    {
                        File.Delete(tempFileName);

                    }
                    break;
                }
                finally
                {
                    // Unless it is retried, the download has ended: a later call starts a new one, and every caller waiting for it is woken.
                    if (!retry)
                    {
                        lock (thisLock)
                        {
                            // Removes by reference, so only this instance leaves the list. Setting
                            // every event then wakes all waiting callers, who read IsCompleted.
                            DownloadingTasks.RemoveAll(x => ReferenceEquals(x, task));
                            lock (task.ThisLock)
                            {
                                task.SignalEvents.ForEach(x => { x.Set(); });
                            }
                        }
                    }
                }
            }

            return isDownloaded;
        }

        /// <summary>
        /// Creates or truncates the temp file and copies the body in 4 KB chunks. Completion is
        /// judged at end of stream by totalRead &gt;= total; without a Content-Length, total is -1,
        /// so any end of stream counts as complete. A timeout is rethrown for the outer retry loop,
        /// while cancellation and other errors are logged and return false.
        /// </summary>
        private async Task<bool> DownloadToNewFile(DownloadTask task, string tempFileName, HttpResponseMessage response, CancellationToken token)
        {
            bool isDownloaded = false;

            var contentLength = response.Content.Headers.ContentLength;
            long total = contentLength.HasValue ? contentLength.Value : -1L;
            var canReportProgress = total != -1;
            try
            {
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    using (var fileStream = File.Create(tempFileName, 4096, FileOptions.Asynchronous))
                    {
                        long totalRead = 0L;

                        var buffer = new byte[4096];
                        var isMoreToRead = true;

                        var percentage = 0.000d;
                        do
                        {
                            token.ThrowIfCancellationRequested();

                            // The stream timeout bounds the read, and WithCancellation lets the
                            // token end the wait even if the stream's ReadAsync ignores it.
                            var read = await stream.ReadAsyncWithTimeout(buffer, 0, buffer.Length, token).WithCancellation(token);//Zero is return when not data avaiable;
                            if (read == 0)
                            {
                                isMoreToRead = false;

                                if (totalRead >= total)
                                {
                                    isDownloaded = true;
                                    task.IsCompleted = true;
                                }
                            }
                            else
                            {
                                await fileStream.WriteAsync(buffer, 0, read, token);
                                totalRead += read;

                                // Integer division gives whole percents, reported in steps of at
                                // least 5. With total 1,000,000, reading 52,000 bytes gives 5, and
                                // 5 minus 0 is 5, so Progress becomes 5; the next report comes at
                                // 10.
                                if (canReportProgress && (Convert.ToInt32((totalRead * 100 / total)) - Convert.ToInt32(percentage)) >= 5)
                                {
                                    percentage = Convert.ToDouble(totalRead * 100 / total);
                                    task.Progress = percentage;
                                }
                            }
                        } while (isMoreToRead);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is TimeoutException)
                {
                    Logger.Log(Logger.LogSeverity.Info, string.Format("Downloading {0} when read stream time out.", Path.GetFileName(tempFileName)));
                    throw new TimeoutException();
                }
                else if (ex is OperationCanceledException)
                {
                    Logger.Log(Logger.LogSeverity.Info, string.Format("Downloading {0} Cancelled.", Path.GetFileName(tempFileName)));
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Info, string.Format("{0}: Downloading {1} failed.", ex.Message, Path.GetFileName(tempFileName)));
                }
            }

            return isDownloaded;
        }

        /// <summary>
        /// Does the same copy as DownloadToNewFile but appends to the existing temp file with a 64
        /// KB buffer. Here total is the Content-Length of the partial reply, covering only the
        /// remaining bytes. With 600 of 1,000 bytes on disk and 400 sent, 200 bytes read computes
        /// 50.
        /// </summary>
        private async Task<bool> DownloadToExistedFile(DownloadTask task, string tempFileName, HttpResponseMessage response, long bytesRead, CancellationToken token)
        {
            bool isDownloaded = false;

            var contentLength = response.Content.Headers.ContentLength;
            long total = contentLength.HasValue ? contentLength.Value : -1L;
            var canReportProgress = total != -1;

            try
            {
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    using (var fileStream = File.OpenWrite(tempFileName))
                    {
                        // Places writes right after the bytes already on disk, the same offset the
                        // Range header requested.
                        fileStream.Seek(bytesRead, SeekOrigin.Begin);

                        long totalRead = 0L;

                        var buffer = new byte[1024 * 64];
                        var isMoreToRead = true;

                        var percentage = 0.000d;
                        do
                        {
                            token.ThrowIfCancellationRequested();

                            var read = await stream.ReadAsyncWithTimeout(buffer, 0, buffer.Length, token).WithCancellation(token);
                            if (read == 0)
                            {
                                isMoreToRead = false;
                                if (totalRead >= total)
                                {
                                    isDownloaded = true;
                                    task.IsCompleted = true;
                                }
                            }
                            else
                            {
                                await fileStream.WriteAsync(buffer, 0, read, token);
                                totalRead += read;

                                if (canReportProgress && (Convert.ToInt32((totalRead * 100 / total)) - Convert.ToInt32(percentage)) >= 5)
                                {
                                    percentage = Convert.ToDouble(totalRead * 100 / total);
                                    task.Progress = percentage;
                                }

                            }
                        } while (isMoreToRead);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is TimeoutException)
                {
                    Logger.Log(Logger.LogSeverity.Info, string.Format("Downloading {0} when read stream time out.", Path.GetFileName(tempFileName)));
                    throw new TimeoutException();
                }
                else if (ex is OperationCanceledException)
                {
                    Logger.Log(Logger.LogSeverity.Info, string.Format("Downloading {0} Cancelled.", Path.GetFileName(tempFileName)));
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Info, string.Format("{0}: Downloading {1} failed.", ex.Message, Path.GetFileName(tempFileName)));
                }

            }
            return isDownloaded;

        }
        /// <summary>
        /// Runs under thisLock so two callers with the same Url and FileName cannot both start a
        /// download. A new task gets the caller's reporter, token and event and is started;
        /// otherwise the caller joins the registered task, which is returned instead of the one
        /// passed in.
        /// </summary>
        public DownloadTask Add(DownloadTask task, IProgress<double> progress, CancellationToken token, AutoResetEvent _event)
        {
            lock (thisLock)
            {
                if (Contains(task) == false)
                {
                    task.ProgressProvider.Add(progress);
                    // Only the first caller's token is stored and registered. A later caller's
                    // token only wakes its own wait, and Remove then handles its leaving.
                    task.CancellationToken = token;
                    lock (task.ThisLock)
                    {
                        task.SignalEvents.Add(_event);
                        DownloadingTasks.Add(task);

                    }
                    // Cancelled for all only when no other caller waits for it; else the last to leave cancels it (Remove).
                    task.CancellationToken
                        .Register(() => { if (task.SignalEvents.Count <= 1) task.CancellationTokenSource.Cancel(); });

                    // Not awaited: this returns once the download reaches its first incomplete
                    // await, and the outcome arrives through IsCompleted and SignalEvents.
                    DownloadFileAsync(task.Url, task.FileName, task.CancellationTokenSource.Token);
                    Logger.Log(Logger.LogSeverity.Info,
                        string.Format("Added DownloadTask: {0} - {1}.\r\nDownloadTask remained:{2}", task.FileName,
                            task.Url, DownloadingTasks.Count));
                    return task;
                }
                else
                {
                    var existTask = GetDownloadTask(task);
                    lock (existTask.ThisLock)
                    {
                        existTask.ProgressProvider.Add(progress);
                        existTask.SignalEvents.Add(_event);

                    }
                    return existTask;
                }
            }
        }

        /// <summary>
        /// Each leaving caller calls this after dropping its own event, so the task stays while any
        /// event remains. When the last caller leaves, cancelling the token source stops a download
        /// that is still running.
        /// </summary>
        public void Remove(DownloadTask task)
        {
            lock (thisLock)
            {
                if (task.SignalEvents.Count > 0)
                {
                    return; // other callers still wait for it
                }
                task.CancellationTokenSource.Cancel();
                task.ProgressChanged = null;
                task.SignalEvents.ForEach(x => { x.Set(); });
                if (DownloadingTasks.RemoveAll(x => ReferenceEquals(x, task)) > 0)
                {
                    Logger.Log(Logger.LogSeverity.Info,
                        string.Format("Removed DownloadTask: {0} - {1}\r\nDownloadTask remained:{2}", task.FileName,
                            task.Url, DownloadingTasks.Count));
                }
            }
        }

        /// <summary>
        /// Find returns null when no equal task is registered, and reading Progress then throws
        /// NullReferenceException.
        /// </summary>
        public double GetProgress(DownloadTask task)
        {
            return DownloadingTasks.Find(x => { return x == task; }).Progress;
        }

        public DownloadTask GetDownloadTask(DownloadTask task)
        {

            lock (thisLock)
            {
                return DownloadingTasks.Find(x => { return x == task; });
            }
        }
    }
}
