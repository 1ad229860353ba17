/*
 * Downloads a file over HTTP with resume support, keeping the count of bytes already saved in a
 * side text file next to the target. DeownloadFileAsync reads that count, requests the rest with a
 * Range header, appends each chunk to the target and rewrites the count, then reports through a
 * DownloadCallback. ClearCache removes both files so the next download starts from zero, and
 * GetFileSize reads a remote size with a HEAD request.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Business
{
    /// <summary>
    /// 更新管理员
    /// </summary>
    public class UpdateManager
    {
        /// <summary>
        /// 获取文件长度
        /// </summary>
        /// <param name="fileUrl">文件链接</param>
        /// <returns>文件长度</returns>
        public static long GetFileSize(string fileUrl)
        {
            WebRequest request = WebRequest.Create(fileUrl);
            // HEAD returns only headers, so the size is read without downloading the body; a
            // missing or non-numeric Content-Length ends in the exception below.
            request.Method = "HEAD";

            using (WebResponse response = request.GetResponse())
            {
                if (long.TryParse(response.Headers.Get("Content-Length"), out long size))
                {
                    return size;
                }

                throw new InvalidOperationException("无法获取文件大小。");
            }
        }

        /// <summary>
        /// 下载回调函数
        /// </summary>
        public class DownloadCallback
        {
            /// <summary>
            /// 下载进度
            /// </summary>
            public Action<long, long> DonaloadProcess { set; get; }

            /// <summary>
            /// 下载完成
            /// </summary>
            public Action DonloadFinish { set; get; }
        }

        /// <summary>
        /// 获取日志保存路径
        /// </summary>
        /// <param name="savePath">文件保存路径</param>
        /// <returns>日志路径</returns>
        private static string GetLogPath(string savePath)
        {
            // For example "dl/app.zip" gives "dl/process_app.txt".
            return Path.Combine(Path.GetDirectoryName(savePath), $"process_{Path.GetFileNameWithoutExtension(savePath)}.txt");
        }

        /// <summary>
        /// 清除缓存
        /// </summary>
        /// <param name="savePath">缓存保存路径</param>
        public static void ClearCache(string savePath)
        {
            if (File.Exists(savePath))
            {
                File.Delete(savePath);
            }

            string logPath = GetLogPath(savePath);

            if (File.Exists(logPath))
            {
                File.Delete(logPath);
            }
        }

        /// <summary>
        /// 异步下载文件
        /// </summary>
        /// <param name="downloadUrl">下载链接</param>
        /// <param name="savePath">保存路径</param>
        /// <param name="callback">下载回调</param>
        /// <returns>下载任务</returns>
        public async static Task DeownloadFileAsync(string downloadUrl, string savePath, DownloadCallback callback)
        {
            long rangeBegin = 0;
            string logPath = GetLogPath(savePath);

            // With no log there is nothing to resume, so any leftover file is removed and the
            // download starts at byte 0.
            if (File.Exists(logPath))
            {
                rangeBegin = Convert.ToInt64(File.ReadAllText(logPath));
            }
            else
            {
                File.Delete(savePath);
            }

            await Task.Run(async () =>
            {
                using (HttpClient http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromMinutes(10);

                    HttpRequestMessage msg = new HttpRequestMessage { RequestUri = new Uri(downloadUrl) };
                    // Asks for the bytes from rangeBegin to the end, e.g. "bytes=500-" after 500
                    // bytes were saved.
                    msg.Headers.Range = new RangeHeaderValue(rangeBegin, null);

                    HttpResponseMessage response = await http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();
                    // A success code other than 206 means the server ignored the range and is
                    // sending the whole file, so the offset and partial file are reset to avoid
                    // appending the file twice.
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        rangeBegin = 0;
                        File.Delete(savePath);
                    }

                    long? length = response.Content.Headers.ContentLength;
                    // On a 206 reply Content-Length counts only the remaining bytes, while
                    // Content-Range carries the full size: resuming at 500 of 1000 gives "bytes
                    // 500-999/1000", so length becomes 1000 and progress runs from 500 to 1000.
                    if (response.Content.Headers.ContentRange != null)
                    {
                        length = response.Content.Headers.ContentRange.Length;
                    }

                    using (Stream remoteStream = await response.Content.ReadAsStreamAsync())
                    {
                        int bufferSize = 1024 * 1024 * 2;
                        byte[] bytes = new byte[bufferSize];
                        int readSize;

                        while ((readSize = remoteStream.Read(bytes, 0, bufferSize)) > 0)
                        {
                            // The file is opened in append mode and closed for each chunk, so the
                            // bytes are written before the log records the new offset.
                            using (FileStream localStream = new FileStream(savePath, FileMode.Append, FileAccess.Write))
                            {
                                localStream.Write(bytes, 0, readSize);
                            }

                            rangeBegin += readSize;

                            File.WriteAllText(logPath, rangeBegin.ToString());
                            // The total is passed as -1 when the server gave no size.
                            callback.DonaloadProcess(rangeBegin, length ?? -1);
                        }

                        // Finish is reported only when the saved count reaches the known size or
                        // no size was given; otherwise the log stays and a later call resumes from
                        // it.
                        if (rangeBegin == length || length == null)
                        {
                            if (File.Exists(logPath))
                            {
                                File.Delete(logPath);
                            }

                            callback.DonloadFinish();
                        }
                    }
                }
            });
        }
    }
}
