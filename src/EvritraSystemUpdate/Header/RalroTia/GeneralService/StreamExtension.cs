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

                var timeout = DefaultTimeout;

                var readTask = stream.ReadAsync(buffer, offset, count,token);
                var timeoutTask = Task.Delay((timeout<stream.ReadTimeout?timeout:stream.ReadTimeout)*1000);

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
