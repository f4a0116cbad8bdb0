/*
 * Sends JSON and multipart requests with HttpWebRequest to paths under one base uri, putting the
 * stored headers on each. Get and Post build a request through CreateRequest and hand it to Send,
 * which writes an optional body and reads the reply into an HttpResult. With
 * CatchServerHttpErrors, a reply carrying an error status is read the same way instead of thrown.
 * PostMultipartWithRetry first writes the whole form body to a temp file, then streams that file
 * on each attempt and reports progress through ConsoleUploadProgressReporter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xamarin.UITest.Shared.Extensions;
using Xamarin.UITest.Shared.Json;
using Xamarin.UITest.Shared.Logging;

namespace Xamarin.UITest.Shared.Http
{
    /// <summary>
    /// With CatchServerHttpErrors an error status comes back as a result instead of an exception.
    /// </summary>
    public enum ExceptionPolicy
    {
        CatchServerHttpErrors
    }

    public class HttpResult
    {
        public HttpResult(int statusCode, string contents)
        {
            StatusCode = statusCode;
            Contents = contents;
        }

        public int StatusCode { get; }
        public string Contents { get; }

        public override string ToString() => $"{StatusCode}: {Contents}";
    }

    public class FormFile
    {
        public FormFile(FileInfo file, string contentType)
        {
            File = file;
            ContentType = contentType;
        }

        public FileInfo File { get; }
        public string ContentType { get; }
    }

    public class ConsoleUploadProgressReporter
    {
        /// <summary>
        /// Since -1/10 is 0 in integer division, like 0 to 9, the first line appears only once
        /// progress reaches 10% or more.
        /// </summary>
        int _lastPercent = -1;

        public void Report(long sent, long total)
        {
            // An empty total counts as done and avoids division by zero; sent * 100 is computed in
            // long, so large files do not overflow.
            var percent = total == 0 ? 100 : (int)(sent * 100 / total);
            // Prints only when the tens digit changes: with 1000 bytes, reports at 95 and 105 sent
            // give 9% and 10%, so only the second prints.
            if (percent / 10 != _lastPercent / 10)
            {
                Console.WriteLine($"Uploaded {percent}% of {total} bytes");
            }
            _lastPercent = percent;
        }
    }

    /// <summary>
    /// Requests against paths under one base uri, with the given headers on each request.
    /// </summary>
    public class HttpClient
    {
        /// <summary>
        /// Shared by all instances; it writes Post bodies and non-string multipart values in
        /// snake_case.
        /// </summary>
        static readonly JsonTranslator JsonTranslator = new JsonTranslator();
        readonly ILogger _logger;
        readonly Uri _baseUri;
        readonly Dictionary<string, string> _headers;

        public HttpClient(ILogger logger, Uri baseUri, Dictionary<string, string> headers)
        {
            _logger = logger;
            _baseUri = baseUri;
            // A null headers argument means no extra headers are sent.
            _headers = headers ?? new Dictionary<string, string>();
        }

        public HttpResult Get(string path, ExceptionPolicy policy)
        {
            // CreateRequest uses the same 100 seconds for Timeout and for ReadWriteTimeout.
            return Send(CreateRequest(path, "GET", TimeSpan.FromSeconds(100)), null, policy);
        }

        public HttpResult Post(string path, object body, ExceptionPolicy policy)
        {
            var request = CreateRequest(path, "POST", TimeSpan.FromSeconds(100));
            request.ContentType = "application/json";
            return Send(request, s => Write(s, JsonTranslator.Serialize(body)), policy);
        }

        /// <summary>
        /// Posts the fields as multipart/form-data: a string is a field, a FormFile a file part, an
        /// array one part per item under the same name, and any other value its JSON text. Null
        /// values are left out. A failed connection is tried again, up to retryCount times.
        /// </summary>
        public HttpResult PostMultipartWithRetry(string path, Dictionary<string, object> fields,
            ConsoleUploadProgressReporter progressReporter, ExceptionPolicy policy, TimeSpan readTimeout, int retryCount)
        {
            // The boundary is the clock ticks in hex after a fixed run of dashes; it separates
            // every part and must match the Content-Type header set below.
            var boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            var parts = new List<Tuple<string, object>>();
            foreach (var field in fields)
            {
                // Strings and dictionaries are enumerable too, so they are excluded and sent
                // whole; an array of two FormFiles under "files" becomes two parts named "files".
                var items = field.Value is IEnumerable && !(field.Value is string) && !(field.Value is IDictionary)
                    ? (IEnumerable)field.Value
                    : new[] { field.Value };
                foreach (var item in items)
                {
                    // This also drops null items inside arrays, not just null field values.
                    if (item != null)
                    {
                        parts.Add(Tuple.Create(field.Key, item));
                    }
                }
            }

            // Writing the body to a temp file first fixes its length for ContentLength and lets
            // each retry resend it without rebuilding the parts.
            var body = Path.GetTempFileName();
            try
            {
                using (var stream = File.Create(body))
                {
                    WriteParts(stream, boundary, parts);
                }

                // The loop has no exit test: each pass returns or throws. Since the filter lets a
                // WebException through once attempt reaches retryCount, retryCount 3 means at most
                // three tries, and 0 or 1 means one.
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        var request = CreateRequest(path, "POST", readTimeout);
                        request.ContentType = "multipart/form-data; boundary=" + boundary;
                        request.ContentLength = new FileInfo(body).Length;
                        // With a known ContentLength and buffering off, the body streams to the
                        // connection instead of being held in memory.
                        request.AllowWriteStreamBuffering = false;
                        // Under CatchServerHttpErrors, an error status comes back as a result and
                        // is not retried; without it, that WebException is retried like a failed
                        // connection.
                        return Send(request, s => Copy(body, s, progressReporter), policy);
                    }
                    catch (WebException ex) when (attempt < retryCount)
                    {
                        _logger.Info($"Upload failed, retrying: {ex.Message}");
                        // Waits one second after the first failure, two after the second, and so
                        // on.
                        Thread.Sleep(TimeSpan.FromSeconds(attempt));
                    }
                }
            }
            finally
            {
                // Runs on success, on the last exception and on any other exception, so the temp
                // body does not outlive the call.
                File.Delete(body);
            }
        }

        HttpWebRequest CreateRequest(string path, string method, TimeSpan timeout)
        {
            var request = (HttpWebRequest)WebRequest.Create(_baseUri.Combine(path, appendFinalSlash: false));
            request.Method = method;
            // Timeout bounds GetRequestStream and GetResponse, while ReadWriteTimeout bounds each
            // read or write on the streams, so a long upload is limited per write, not in total.
            request.Timeout = (int)timeout.TotalMilliseconds;
            request.ReadWriteTimeout = (int)timeout.TotalMilliseconds;
            foreach (var header in _headers)
            {
                request.Headers[header.Key] = header.Value;
            }
            return request;
        }

        static HttpResult Send(HttpWebRequest request, Action<Stream> writeBody, ExceptionPolicy policy)
        {
            // The body is written and its stream closed before GetResponse; a null writer sends no
            // body, as Get does.
            if (writeBody != null)
            {
                using (var stream = request.GetRequestStream())
                {
                    writeBody(stream);
                }
            }

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return Read(response);
                }
            }
            catch (WebException ex) when (policy == ExceptionPolicy.CatchServerHttpErrors && ex.Response is HttpWebResponse)
            {
                // Only a WebException carrying an HttpWebResponse, meaning the server replied,
                // becomes a result; timeouts and connection failures still throw.
                using (var response = (HttpWebResponse)ex.Response)
                {
                    return Read(response);
                }
            }
        }

        static HttpResult Read(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // The status enum is cast to its numeric code, so NotFound becomes 404.
                return new HttpResult((int)response.StatusCode, reader.ReadToEnd());
            }
        }

        static void Write(Stream stream, string text)
        {
            // Encoding.UTF8.GetBytes adds no byte order mark, so the JSON and part headers begin
            // with their first character.
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        static void WriteParts(Stream stream, string boundary, List<Tuple<string, object>> parts)
        {
            foreach (var part in parts)
            {
                var formFile = part.Item2 as FormFile;
                // Each part opens with --boundary and a Content-Disposition header; the header
                // line is left open so a file part can add its filename.
                Write(stream, $"--{boundary}\r\nContent-Disposition: form-data; name=\"{part.Item1}\"");
                if (formFile == null)
                {
                    // A string goes as is; any other value, such as a number or an object, goes as
                    // its snake_case JSON text.
                    var text = part.Item2 as string ?? JsonTranslator.Serialize(part.Item2);
                    Write(stream, $"\r\n\r\n{text}\r\n");
                    continue;
                }

                // The file's bytes follow the blank line unchanged, then a CRLF ends the part.
                Write(stream, $"; filename=\"{formFile.File.Name}\"\r\nContent-Type: {formFile.ContentType}\r\n\r\n");
                using (var file = formFile.File.OpenRead())
                {
                    file.CopyTo(stream);
                }
                Write(stream, "\r\n");
            }
            // The closing boundary ends with two extra dashes, marking the last part.
            Write(stream, $"--{boundary}--\r\n");
        }

        static void Copy(string path, Stream target, ConsoleUploadProgressReporter progressReporter)
        {
            using (var source = File.OpenRead(path))
            {
                // Copies in 81920-byte blocks so progress can be reported after every write.
                var buffer = new byte[81920];
                long sent = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    // sent is increased before it is passed, so each report gives the bytes
                    // written so far against the temp file's full length.
                    progressReporter?.Report(sent += read, source.Length);
                }
            }
        }
    }
}
