/*
 * Wraps HttpClient for two blocking jobs: Download streams a GET response into a file, and
 * PostJsonSync sends a JSON body and returns the whole response as bytes. Both build a fresh
 * client through GetHttpClient. Its certificate callback writes a failure reason into an errMsg
 * header of the request, so a later catch can read it back with GetCertificateValidationErrMsg.
 * Download hands its work to the nested HttpDownloader, which runs the transfer on a pool thread
 * and polls until a completion callback fires. Outcomes, failures included, come back as an
 * HttpResult rather than an exception.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;
using System.Threading;

namespace DriverDownloader
{
    public static class HttpUtil
    {
        /// <summary>
        /// Blocks the caller until the transfer ends. process receives the byte count of each
        /// written chunk, and stop is polled before the first read and after each chunk, so
        /// returning true from it cancels and deletes the partial file.
        /// </summary>
        public static HttpResult Download(string url, string savePath,
            ProcessDelegate process, StopDownloadDelegate stop)
        {
            if(!url.IsUrlEx())
            {
                return HttpResult.Failed("illeage url");
            }

            if(!IOUtil.GetFileInfo(savePath, out System.IO.FileInfo fileInfo, out string errMsg))
            {
                return HttpResult.Failed(errMsg);
            }

            // Creating with createNew true and then deleting leaves no file at savePath but makes
            // sure its folder exists. The downloader opens with OpenOrCreate, which does not
            // truncate, so this removal keeps old bytes from surviving past the new end.
            if(!IOUtil.CreatFile(fileInfo.FullName, out errMsg, true))
            {
                return HttpResult.Failed(errMsg);
            }

            if(!IOUtil.DeleteFile(fileInfo.FullName, out errMsg))
            {
                return HttpResult.Failed(errMsg);
            }

            try
            {
                // new Uri can throw for a string that passed the prefix check of IsUrlEx, which is
                // why this call sits in a try and maps any throw to the same url message.
                return HttpDownloader.Download(new DownloadHelper()
                {
                    url = new Uri(url),
                    fileInfo = fileInfo,
                    process = process,
                    stop = stop
                });
            }
            catch
            {
                return HttpResult.Failed("illeage url");
            }
        }

        public static HttpResult PostJsonSync(string url, string postData)
        {
            // Uses a 5000 ms limit; the overload taking millisecondsOutTime accepts zero or less
            // to wait without a limit.
            return PostJsonSync(url, postData, 5000);
        }

        public static HttpResult PostJsonSync(string url, string postData, int millisecondsOutTime)
        {
            if(!url.IsUrlEx())
            {
                return HttpResult.Failed("illeage url");
            }

            HttpClient client = GetHttpClient();
            HttpContent postContent = null;
            if(!postData.IsNullOrEmptyEx())
            {
                postContent = new StringContent(postData, Encoding.UTF8, "application/json");
            }
            
            HttpRequestMessage request = GetHttpRequest(HttpMethod.Post, url, postContent);
            return RequestSync(client, request, millisecondsOutTime);
        }

        /// <summary>
        /// Waits on the send, then checks the status and reads the full body into HttpResult.data.
        /// The timeout token is passed only to SendAsync, which finishes once the headers arrive
        /// because of ResponseHeadersRead.
        /// </summary>
        private static HttpResult RequestSync(HttpClient client,
            HttpRequestMessage request, int millisecondsOutTime)
        {
            CancellationTokenSource cancelTokenSource = null;
            Task<HttpResponseMessage> requestTask = null;
            if(millisecondsOutTime <= 0)
            {
                requestTask = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            }
            else
            {
                cancelTokenSource = new CancellationTokenSource();
                cancelTokenSource.CancelAfter(millisecondsOutTime);
                requestTask = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                    cancelTokenSource.Token);
            }

            try
            {
                requestTask.Wait();
            }
            catch
            {
                // The certificate reason is checked first because a rejected certificate also
                // surfaces as a failed send. Only then is a cancelled token taken as a timeout,
                // e.g. a 5000 ms limit that fired.
                string errmsg = GetCertificateValidationErrMsg(request);
                if(!errmsg.IsNullOrEmptyEx())
                {
                    return HttpResult.Failed(errmsg);
                }
                else if(cancelTokenSource != null && cancelTokenSource.IsCancellationRequested)
                {
                    return HttpResult.Failed("request time out");
                }
                else
                {
                    return HttpResult.Failed("an exception occurred during a request");
                }
            }
            
            // A non-null result means a failure or a success with no content and is returned as
            // is; null means the body still has to be read.
            var res = CheckTask(requestTask);
            if(res != null)
            {
                return res;
            }

            // The body is read after the headers, so a connection that drops now fails here.
            try
            {
                var readTask = requestTask.Result.Content.ReadAsStreamAsync();
                readTask.Wait();

                var readRes = CheckTask(readTask);
                if(readRes != null)
                {
                    return readRes;
                }

                return ReadResponse(readTask.Result);
            }
            catch
            {
                return HttpResult.Failed("an exception occurred during a request");
            }
        }

        /// <summary>
        /// Each call builds a new handler and client with redirects, cookies and gzip or deflate
        /// decompression turned on, and every server certificate goes through
        /// ServerCertificateCustomValidationCallback.
        /// </summary>
        private static HttpClient GetHttpClient()
        {
            HttpClientHandler handler = new HttpClientHandler()
            {
                AllowAutoRedirect = true,
                UseCookies = true,
                ClientCertificateOptions = ClientCertificateOption.Automatic,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            handler.ServerCertificateCustomValidationCallback += ServerCertificateCustomValidationCallback;
            return new HttpClient(handler);
        }

        private static HttpRequestMessage GetHttpRequest(HttpMethod method, string url, HttpContent content = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, new Uri(url));
            if(content != null)
            {
                request.Content = content;
            }
            return request;
        }

        private static HttpRequestMessage GetHttpRequest(HttpMethod method, Uri url, HttpContent content = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, url);
            if(content != null)
            {
                request.Content = content;
            }
            return request;
        }

        /// <summary>
        /// Returns null to mean go on. A null task or result fails. When T is HttpResponseMessage
        /// the response also goes through CheckResponse, while a Stream result only has to be
        /// non-null.
        /// </summary>
        private static HttpResult CheckTask<T>(Task<T> task)
        {
            if(task == null || task.Result == null)
            {
                return HttpResult.Failed("failed to execute the task");
            }

            if(typeof(HttpResponseMessage).IsAssignableFrom(typeof(T)))
            {
                var response = task.Result as HttpResponseMessage;
                var res = CheckResponse(response);
                if(res != null)
                {
                    return res;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Three outcomes: a failure holding the reason phrase (for example Not Found on a 404), a
        /// success without data when there is no content, or null when a body is there to read.
        /// </summary>
        private static HttpResult CheckResponse(HttpResponseMessage response)
        {
            if(response == null)
            {
                return HttpResult.Failed("invalid response");
            }

            if(!response.IsSuccessStatusCode)
            {
                return HttpResult.Failed(response.ReasonPhrase);
            }

            if(response.Content == null)
            {
                return HttpResult.Succeed();
            }

            return null;
        }

        /// <summary>
        /// Reads one byte at a time until ReadByte returns -1, so the whole body ends up in memory;
        /// an empty stream yields a success with a zero-length array.
        /// </summary>
        private static HttpResult ReadResponse(System.IO.Stream reader)
        {
            if(reader == null)
            {
                return HttpResult.Failed("data content is empty");
            }

            var bytes = new System.Collections.Generic.List<byte>();
            int b = 0;
            while(true)
            {
                b = reader.ReadByte();
                if(b < 0)
                {
                    break;
                }
                
                if(b > byte.MaxValue)
                {
                    return HttpResult.Failed("illeage data content");
                }

                bytes.Add((byte)b);
            }

            return HttpResult.Succeed(bytes.ToArray());
        }

        // 证书校验
        private static bool ServerCertificateCustomValidationCallback(object sender,
            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if(!(sender is HttpRequestMessage))
            {
                return false;
            }

            var request = sender as HttpRequestMessage;
            if(request.RequestUri == null)
            {
                return false;
            }

            string errmsg = "failed to check certificate";
            var url = request.RequestUri.ToString();
            // A certificate is accepted only when there are no policy errors and
            // ValidateUtil.VerifyHttpsCert also passes. Each single named error sets its own
            // message, while a combined flag value lands in default and keeps the generic one.
            switch(sslPolicyErrors)
            {
                case System.Net.Security.SslPolicyErrors.None:
                    if(ValidateUtil.VerifyHttpsCert(url, certificate))
                    {
                        return true;
                    }
                    break;
                case System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors:
                    errmsg = "certificates is null";
                    break;
                case System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch:
                    errmsg = "failed to match the name of the certificate";
                    break;
                case System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable:
                    errmsg = "invalid certificate";
                    break;
                default:
                    break;
            }

            // 在标头存入 errmsg，即可以通过 request 把 errmsg 回传出来
            request.Headers.Clear();
            // Clear drops every header on the request, so this errMsg is the only value present
            // when the catch reads it back.
            request.Headers.Add("errMsg", errmsg);

            return false;
        }

        /// <summary>
        /// Returns the first non-blank errMsg value, or an empty string when the request, its
        /// headers or that header is missing; callers treat empty as no certificate failure.
        /// </summary>
        private static string GetCertificateValidationErrMsg(HttpRequestMessage request)
        {
            if(request == null || request.Headers == null || !request.Headers.Contains("errMsg"))
            {
                return "";
            }

            var errmsgs = request.Headers.GetValues("errMsg");
            if(errmsgs != null)
            {
                foreach(var errmsg in errmsgs)
                {
                    if(!errmsg.IsNullOrEmptyEx())
                    {
                        return errmsg;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// One instance per download. DownloadFile reports through Completed, which stores the
        /// result and sets finished, and the static Download spins on that flag.
        /// </summary>
        private class HttpDownloader
        {
            private HttpResult result = HttpResult.Succeed();
            private bool finished = false;

            public static HttpResult Download(DownloadHelper helper)
            {
                HttpDownloader httpDownloader = new HttpDownloader();
                // The callback must be set before DownloadFile starts, since the worker invokes
                // helper.completed on every exit.
                helper.completed = httpDownloader.Completed;
                DownloadFile(helper);
                // DownloadFile returns at its first await, so this loop is what makes the call
                // blocking. It checks every 100 ms and ends only once Completed has run.
                while(!httpDownloader.finished)
                {
                    Thread.Sleep(100);
                }

                return httpDownloader.result;
            }

            /// <summary>
            /// Runs the whole transfer inside Task.Run. Exceptions thrown there, such as a failed
            /// send surfacing through Wait, come back at the await and go to the catch, which
            /// reports the stored certificate reason when there is one.
            /// </summary>
            private static async void DownloadFile(DownloadHelper helper)
            {
                HttpClient client = GetHttpClient();
                HttpRequestMessage request = GetHttpRequest(HttpMethod.Get, helper.url);
                try
                {
                    await Task.Run(() =>
                    {
                        // 获取请求返回数据
                        Task<HttpResponseMessage> requestTask = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                        // Waits 5000 ms for the response headers; the body is then fetched in
                        // steps that each have their own limit.
                        if(!requestTask.Wait(5000)) // 判断请求是否超时
                        {
                            helper.completed?.Invoke(HttpResult.Failed("download time out"));
                            return;
                        }

                        // An error status, such as not found, carries no package.
                        HttpResult res = CheckResponse(requestTask.Result);
                        if(res != null)
                        {
                            helper.completed?.Invoke(res);
                            return;
                        }

                        // 从请求返回获取数据流
                        Task<System.IO.Stream> readTask = requestTask.Result.Content.ReadAsStreamAsync();
                        if(!readTask.Wait(5000))
                        {
                            helper.completed?.Invoke(HttpResult.Failed("stream download time out"));
                            return;
                        }
                        
                        System.IO.Stream reader = readTask.Result;
                        // stop is asked once before the loop, so a download that is already
                        // cancelled opens the file, writes nothing, and then deletes it.
                        bool stop = helper.stop == null ? false : helper.stop();
                        byte[] cache = new byte[4096];
                        using(System.IO.FileStream writer = new System.IO.FileStream(helper.fileInfo.FullName,
                            System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write))
                        {
                            int n = 0;
                            while(!stop)
                            {
                                Task<int> chunkTask = reader.ReadAsync(cache, 0, cache.Length);
                                // Each read of up to 4096 bytes gets 3000 ms; when that runs out,
                                // the bytes written so far stay in the file, unlike on the cancel
                                // path.
                                if(!chunkTask.Wait(3000))
                                {
                                    helper.completed?.Invoke(HttpResult.Failed("download task time out"));
                                    return;
                                }

                                n = chunkTask.Result;
                                if(n == 0)
                                {
                                    break;
                                }
                                writer.Write(cache, 0, n);
                                helper.process?.Invoke(n);
                                stop = helper.stop == null ? false : helper.stop();
                            }
                        }

                        if(stop)
                        {
                            // The delete runs after the using block has closed the writer; a
                            // failure to delete is ignored, and the result is still the cancel
                            // message.
                            IOUtil.DeleteFile(helper.fileInfo.FullName, out string errmsg);
                            helper.completed?.Invoke(HttpResult.Failed("cancel download task"));
                        }
                        else
                        {
                            helper.completed?.Invoke(HttpResult.Succeed());
                        }
                    }).ConfigureAwait(false);
                }
                catch
                {
                    string errmsg = GetCertificateValidationErrMsg(request);
                    if(errmsg.IsNullOrEmptyEx())
                    {
                        helper.completed?.Invoke(HttpResult.Failed("failed to download"));
                    }
                    else
                    {
                        helper.completed?.Invoke(HttpResult.Failed(errmsg));
                    }
                }
            }

            /// <summary>
            /// Assigns result before setting finished, the flag the polling loop in Download waits
            /// on.
            /// </summary>
            private void Completed(HttpResult result)
            {
                this.result = result;
                finished = true;
            }
        }

        internal class DownloadHelper
        {
            public Uri url;
            public System.IO.FileInfo fileInfo;
            public Action<HttpResult> completed;
            public ProcessDelegate process;
            public StopDownloadDelegate stop;
        }
    }

    /// <summary>
    /// isSuccess starts false, so Failed only has to set errMsg. data is filled only by
    /// Succeed(byte[]) and stays null for a failure or a success without content.
    /// </summary>
    public class HttpResult
    {
        public bool isSuccess = false;
        public string errMsg = "";
        // 成功使用，内存用字节传输
        public byte[] data;

        public static HttpResult Succeed()
        {
            return new HttpResult()
            {
                isSuccess = true
            };
        }

        public static HttpResult Succeed(byte[] data)
        {
            return new HttpResult()
            {
                isSuccess = true,
                data = data
            };
        }

        public static HttpResult Failed(string errMsg)
        {
            return new HttpResult()
            {
                errMsg = errMsg
            };
        }
    }
}
