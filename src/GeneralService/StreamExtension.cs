/*
 * Bounds a single stream read with a timeout. A readable stream that supports timeouts races its
 * read against a delay of the smaller of its positive ReadTimeout and DefaultTimeout seconds, and
 * losing throws TimeoutException. Other streams are read directly, or yield 0 if unreadable.
 */
using System;
using System.Threading.Tasks;

using System.IO;
using System.Threading;

namespace Evritra.Modern.Plugins.SystemUpdatePlugin.GeneralService
{
    public static class StreamExtension
    {
        public static int DefaultTimeout { get; set; } = 90;//Seconds.
        public static async Task<int> ReadAsyncWithTimeout(this Stream stream, byte[] buffer, int offset, int count, CancellationToken token)
        {
            if (stream.CanRead && stream.CanTimeout)
            {

                var timeout = DefaultTimeout * 1000;//Milliseconds, as ReadTimeout; a ReadTimeout of -1 is infinite.

                var readTask = stream.ReadAsync(buffer, offset, count,token);
                // A ReadTimeout of 30,000 gives a 30-second limit, while -1 or anything above
                // 90,000 gives 90 seconds.
                var timeoutTask = Task.Delay(stream.ReadTimeout > 0 && stream.ReadTimeout < timeout ? stream.ReadTimeout : timeout);

                if (await Task.WhenAny(readTask, timeoutTask) == readTask)
                {
                    return await readTask;
                }
                else
                {
                    throw new TimeoutException();
                }
            }
            return stream.CanRead ? await stream.ReadAsync(buffer, offset, count, token) : 0;
        }
    }
}
