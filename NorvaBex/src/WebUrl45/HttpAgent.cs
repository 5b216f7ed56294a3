/*
 * Builds and sends HTTP requests with HttpClient, collecting headers, form values and files in
 * dictionaries until an Exec method runs. Each Exec overload optionally sets Uri, then calls
 * ExecUriAsync. That method clears the previous response and has CreateHttpRequest put data in the
 * query string for GET, or in a body of the chosen content type for other verbs. The status code,
 * content headers, body and elapsed time are then kept on the instance for the caller to read. The
 * blocking wrappers run the async version on the thread pool and wait. Request state is kept
 * between calls until a Reset method clears it, so repeated calls resend the same data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using WebUrl45.Helper;
using System.Text;
using System.Net;
using System.Collections;
using System.Linq.Expressions;
using System.IO;

namespace WebUrl45
{
    [ComVisible(true)]
    public class HttpAgent
    {
        public enum EHttpContentType
        {
            MultipartFormData,
            FormUrlEncodedContent,
            Json
        }

        public string QueryString
        {
            get
            {
                var query = string.Empty;
                if (_data != null && _data.Count > 0)
                {
                    if(HasUri && Uri.Contains("?")) 
                        query = query + "&" + ParseUriString(_data);
                    else
                        query = query + "?" + ParseUriString(_data);
                }


                return query;
            }
        }

        /// <summary>
        /// Each data or file key maps to a list, so repeated WithData or WithFile calls for one key
        /// send repeated pairs, while a header key holds only one value.
        /// </summary>
        IDictionary<string, string> _headers = new Dictionary<string, string>();
        IDictionary<string, IList<UploadFile>> _upload = new Dictionary<string, IList<UploadFile>>();
        IDictionary<string, IList<string>> _data = new Dictionary<string, IList<string>>();
        EHttpContentType _http_content = EHttpContentType.FormUrlEncodedContent;

        /// <summary>
        /// Seconds; ExecUriAsync converts it with TimeSpan.FromSeconds.
        /// </summary>
        public int Timeout { get; set; } = 100;
        /// <summary>
        /// Used only to decode response bodies; JSON bodies are always sent as UTF-8.
        /// </summary>
        public Encoding Encoding { get; set; } = Encoding.UTF8;

        public HttpAgent(string uri = "", int timeout = 100, EHttpContentType eHttpContent = EHttpContentType.FormUrlEncodedContent)
        {
            if (!string.IsNullOrEmpty(uri))
                Uri = uri;
            Timeout = timeout;
            _http_content = eHttpContent;
        }

        public string Uri { get; set; }

        public int ResponseCode { get; private set; }
        public string ResponseContent { get; private set; }
        public byte[] ResponseBytes { get; private set; }
        public System.Net.Http.Headers.HttpContentHeaders ResponseHeaders { get; private set; }
        public bool HasData { get { return _data != null && _data.Count > 0; } }
        public bool HasUri { get { return !string.IsNullOrWhiteSpace(Uri); } }
        public TimeSpan ResponseTime { get; private set; }
        public bool HasFile { get { return _upload.Count != 0; } }
        /// <summary>
        /// Needs a completed response with a Content-Type header; after a reset or timeout
        /// ResponseHeaders is null and this dereferences null.
        /// </summary>
        public string PossibleExtension
        {
            get
            {
                return MIMEHelper.GetDefaultExtension(this.ResponseHeaders.ContentType.MediaType);
            }
        }
        public bool IgnoreSSLErrors { get; set; }

        /// <summary>
        /// A new HttpClient is created for every call. A timeout surfaces as TaskCanceledException
        /// and is recorded as 408 with the exception message. Any other exception, including
        /// CreateHttpRequest's checks, propagates, and ResponseTime is then left unchanged.
        /// </summary>
        private async Task ExecUriAsync(HttpMethod method)
        {
            ResetResponse();
            var start = DateTime.Now;
            HttpRequestMessage req;
            try
            {
                req = CreateHttpRequest(method);
                var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(Timeout);
                ServicePointManager.ServerCertificateValidationCallback += IgnoreSSLCertificate;
                HttpResponseMessage response = await client.SendAsync(req);
                if (response != null)
                {
                    ResponseHeaders = response.Content.Headers;
                    ResponseCode = (int)response.StatusCode;
                    if (response.IsSuccessStatusCode)
                    {
                        var res = response.Content.ReadAsByteArrayAsync().Result;
                        ResponseBytes = res;
                        ResponseContent = Encoding.GetString(res);
                    }
                    else
                    {
                        // On a non-success status this keeps the text of the request message, not
                        // the response body, and ResponseBytes stays null.
                        ResponseContent = response.RequestMessage.ToString();
                    }
                }

            }
            catch (TaskCanceledException timeoutException)
            {
                ResponseCode = (int)System.Net.HttpStatusCode.RequestTimeout;
                ResponseContent = timeoutException.Message;
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback -= IgnoreSSLCertificate;
            }

            ResponseTime = DateTime.Now - start;
        }

        private bool IgnoreSSLCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                return true;
            HttpWebRequest request = sender as HttpWebRequest;
            if (request != null && request.RequestUri.AbsoluteUri.Contains(Uri) && IgnoreSSLErrors)
            {
                return true; // Ignore errors
            }
            return false;
        }

        public async Task ExecGetAsync()
        {
            await this.ExecUriAsync(HttpMethod.Get);
        }

        /// <summary>
        /// Task.Run plus Wait blocks the caller without resuming on its context; failures arrive
        /// wrapped in AggregateException. The Post, Put and Delete wrappers work the same way.
        /// </summary>
        public void ExecGet()
        {
            Task.Run(() => this.ExecGetAsync()).Wait();
        }

        /// <summary>
        /// The given uri is stored in Uri and stays there for later calls.
        /// </summary>
        public async Task ExecGetAsync(string uri)
        {
            Uri = uri;
            await this.ExecGetAsync();
        }

        public void ExecGet(string uri)
        {
            Uri = uri;
            this.ExecGet();
        }


        public async Task ExecPostAsync()
        {
            await this.ExecUriAsync(HttpMethod.Post);
        }

        public void ExecPost()
        {
            Task.Run(() => this.ExecPostAsync()).Wait();
        }

        public async Task ExecPostAsync(string uri)
        {
            Uri = uri;
            await this.ExecPostAsync();
        }

        public void ExecPost(string uri)
        {
            Uri = uri;
            this.ExecPost();
        }

        public async Task ExecPutAsync()
        {
            await this.ExecUriAsync(HttpMethod.Put);
        }

        public void ExecPut()
        {
            Task.Run(() => this.ExecPutAsync()).Wait();
        }

        public async Task ExecPutAsync(string uri)
        {
            Uri = uri;
            await this.ExecPutAsync();
        }

        public void ExecPut(string uri)
        {
            Uri = uri;
            this.ExecPut();
        }


        public async Task ExecDeleteAsync()
        {
            await this.ExecUriAsync(HttpMethod.Delete);
        }

        public void ExecDelete()
        {
            Task.Run(() => this.ExecDeleteAsync()).Wait();
        }

        public async Task ExecDeleteAsync(string uri)
        {
            Uri = uri;
            await this.ExecDeleteAsync();
        }

        public void ExecDelete(string uri)
        {
            Uri = uri;
            this.ExecDelete();
        }

        /// <summary>
        /// -1 marks that no status has been recorded yet.
        /// </summary>
        private void ResetResponse()
        {
            ResponseCode = -1;
            ResponseHeaders = null;
            ResponseContent = null;
            ResponseBytes = null;
        }

        /// <summary>
        /// If any key holds more than one value, every value is serialized as an array; otherwise
        /// each key maps to its single value. {a:[1]} gives {"a":"1"}, and {a:[1],b:[2,3]} gives
        /// {"a":["1"],"b":["2","3"]}.
        /// </summary>
        private string ParseJsonString(IDictionary<string, IList<string>> dic)
        {
            if (dic.Any(p => p.Value.Count() > 1))
                return Newtonsoft.Json.JsonConvert.SerializeObject(dic);

            return Newtonsoft.Json.JsonConvert.SerializeObject(
                dic.ToDictionary(
                k => k.Key,
                v => v.Value.First())
                );
        }

        /// <summary>
        /// Keys and values are escaped with EscapeDataString and joined with '&amp;' with no
        /// leading separator; a→["x y"] gives "a=x%20y".
        /// </summary>
        public string ParseUriString(IDictionary<string, IList<string>> dic)
        {
            var split = "";
            var sb = new StringBuilder();
            foreach (var item in dic)
            {
                foreach (var value in item.Value)
                {
                    sb.AppendFormat("{0}{1}={2}", split, System.Uri.EscapeDataString(item.Key), System.Uri.EscapeDataString(value));
                    split = "&";
                }
            }

            return sb.ToString();
        }

        
        /// <summary>
        /// A blank Uri or null method throws ArgumentNullException before anything is sent. GET
        /// never carries a body, so files are ignored for it; other verbs get a body only when data
        /// or files exist.
        /// </summary>
        private HttpRequestMessage CreateHttpRequest(HttpMethod method)
        {
            if (!HasUri)
                throw new System.ArgumentNullException("無法取得變數Uri");
            if (method == null)
                throw new System.ArgumentNullException("無法取得變數method");

            var reqUri = Uri;
            if (method.Equals(HttpMethod.Get))
            {
                reqUri += QueryString;
            }

            // A relative or malformed Uri throws UriFormatException here.
            var request = new HttpRequestMessage { Method = method, RequestUri = new System.Uri(reqUri) };

            if (_headers.Count > 0)
            {
                foreach (var header in _headers)
                {
                    // Content headers such as Content-Type are rejected by request.Headers.Add;
                    // only request headers belong in _headers.
                    request.Headers.Add(header.Key, header.Value);
                }
            }

            if (!method.Equals(HttpMethod.Get))
            {
                if (HasData || HasFile)
                    request.Content = this.CreateHttpContent();
            }

            return request;
        }

        /// <summary>
        /// Form-urlencoded and JSON bodies carry only data and ignore files; multipart, the default
        /// branch, adds files first and then data.
        /// </summary>
        private HttpContent CreateHttpContent()
        {
            switch (_http_content)
            {
                case EHttpContentType.FormUrlEncodedContent:
                    var pairs = new List<KeyValuePair<string, string>>();
                    if (HasData)
                        foreach (var item in _data)
                        {
                            foreach (var value in item.Value)
                            {
                                pairs.Add(new KeyValuePair<string, string>(item.Key, value));
                            }
                        }
                    return new FormUrlEncodedContent(pairs);
                case EHttpContentType.Json:
                    // With files but no data this serializes an empty dictionary.
                    return new StringContent(this.ParseJsonString(_data), Encoding.UTF8, "application/json");
                default:
                    var form = new MultipartFormDataContent();
                    if (HasFile)
                    {
                        foreach (var item in _upload)
                        {
                            foreach (var file in item.Value)
                            {
                                var stream = new StreamContent(new MemoryStream(file.Bytes));
                                if (!string.IsNullOrWhiteSpace(file.MimeType))
                                {
                                    stream.Headers.ContentType = new MediaTypeHeaderValue(file.MimeType);
                                }
                                // The file name is URL-encoded before it goes into the part's
                                // content disposition.
                                form.Add(stream, item.Key, WebUtility.UrlEncode(file.FileName));
                            }
                        }
                    }
                    if (HasData)
                    {
                        foreach (var item in _data)
                        {
                            foreach (var value in item.Value)
                            {
                                form.Add(new StringContent(value), item.Key);
                            }
                        }
                    }
                    return form;
            }
        }

        #region HttpDataFunction

        /// <summary>
        /// Appends a value and never replaces earlier ones; use ResetData to start over.
        /// </summary>
        public void WithData(string key, string value)
        { 
            if (!_data.ContainsKey(key))
                _data.Add(key, new List<string>());
            _data[key].Add(value);
        }
        #endregion

        #region HttpFileFunction

        /// <summary>
        /// Instances come only from the Load methods. MimeType comes from the file name's
        /// extension, and an unknown or missing extension leaves it null, so no part Content-Type
        /// is set.
        /// </summary>
        private class UploadFile
        {
            private const string _DEFAULT_FILE_NAME = "Default";
            private UploadFile()
            {

            }
            /// <summary>
            /// Missing files throw FileNotFoundException; only the name without its directory is
            /// kept.
            /// </summary>
            public static UploadFile Load(string path)
            {
                if (!File.Exists(path))
                    throw new FileNotFoundException(path);

                var fileInfo = new FileInfo(path);
                return UploadFile.Load(File.ReadAllBytes(path), fileInfo.Name);
            }

            /// <summary>
            /// Needs a seekable stream with a known Length. It copies from the start into a fixed
            /// array, then rewinds the stream so the caller can reuse it.
            /// </summary>
            public static UploadFile Load(Stream stream, string file_name = "")
            {
                if (string.IsNullOrWhiteSpace(file_name))
                    file_name = _DEFAULT_FILE_NAME;

                var bytes = new byte[stream.Length];
                stream.Seek(0, SeekOrigin.Begin);
                stream.CopyTo(new MemoryStream(bytes));
                stream.Seek(0, SeekOrigin.Begin);

                return UploadFile.Load(bytes, file_name);
            }

            /// <summary>
            /// A blank name becomes "Default", which has no extension and so no MIME type; FileInfo
            /// is used here only to read the extension.
            /// </summary>
            public static UploadFile Load(byte[] bytes, string file_name = "")
            {
                if (string.IsNullOrWhiteSpace(file_name))
                    file_name = _DEFAULT_FILE_NAME;

                var fileInfo = new FileInfo(file_name);

                return new UploadFile
                {
                    Bytes = bytes,
                    FileName = file_name,
                    MimeType = MIMEHelper.GetMimeType(fileInfo.Extension)
                };
            }

            public string Key { get; set; }
            public string FileName { get; private set; }
            public byte[] Bytes { get; private set; }
            public long Size { get { return Bytes == null ? 0 : Bytes.Length; } }
            public string MimeType { get; private set; }
        }

        public void WithFile(string key, string path)
        {
            var upload = UploadFile.Load(path);
            WithFile(key, upload);
        }

        public void WithFile(string key, Stream stream, string file_name = "")
        {
            var upload = UploadFile.Load(stream, file_name);
            WithFile(key, upload);
        }

        public void WithFile(string key, byte[] bytes, string file_name = "")
        {
            var upload = UploadFile.Load(bytes, file_name);
            WithFile(key, upload);
        }

        private void WithFile(string key, UploadFile upload)
        {
            if (!_upload.ContainsKey(key))
                _upload.Add(key, new List<UploadFile>());
            _upload[key].Add(upload);
        }

        public void ResetFile()
        {
            _upload.Clear();
        }

        #endregion

        #region HttpDataFunction
        public void ResetData()
        {
            _data.Clear();
        }

        /// <summary>
        /// The chosen format affects only bodies for non-GET requests.
        /// </summary>
        public void AsFormUrlEncoded()
        {
            _http_content = EHttpContentType.FormUrlEncodedContent;
        }

        public void AsForm()
        {
            _http_content = EHttpContentType.MultipartFormData;
        }

        public void AsJson()
        {
            _http_content = EHttpContentType.Json;
        }
        #endregion

        #region HttpHeaderFunction

        public void WithHeader(HttpRequestHeader header, string value)
        {
            // Puts a hyphen between a lowercase and an uppercase letter, so ContentType becomes
            // "Content-Type" and UserAgent becomes "User-Agent".
            var h = System.Text.RegularExpressions.Regex.Replace(header.ToString(), "(?<=[a-z])(?=[A-Z])", "-");
            WithHeader(h, value);
        }

        /// <summary>
        /// A repeated key replaces its value instead of adding a second one.
        /// </summary>
        public void WithHeader(string key, string value)
        {
            if (_headers.ContainsKey(key))
            {
                _headers[key] = value;
                return;
            }

            _headers.Add(key, value);
        }

        public void RemoveHeader(HttpRequestHeader header)
        {
            var h = System.Text.RegularExpressions.Regex.Replace(header.ToString(), "(?<=[a-z])(?=[A-Z])", "-");
            RemoveHeader(h);
        }

        public void RemoveHeader(string key)
        {
            if (_headers.ContainsKey(key))
                _headers.Remove(key);
        }

        public void ResetHeader()
        {
            _headers.Clear();
        }
        #endregion

        /// <summary>
        /// Clears headers, files and data but keeps Uri and the content type; Reset also clears
        /// Uri.
        /// </summary>
        public void ResetRequest()
        {
            ResetHeader();
            ResetFile();
            ResetData();
        }

        public void ResetURI()
        {
            Uri = null;
        }

        public void Reset()
        {
            ResetURI();
            ResetRequest();
        }
    }
}
