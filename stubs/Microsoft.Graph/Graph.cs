// Stand-in for the Microsoft.Graph client library (its request-builder API of versions 1.x to 4.x),
// which no registry here serves in a working form. It holds only the members that this project
// calls, written from those callers, and does real HTTP on Graph's v1.0 REST wire through
// HttpClient and Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Graph
{
    /// <summary>Signs each request before it is sent.</summary>
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    /// <summary>Signs requests through the delegate it is given.</summary>
    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        private readonly Func<HttpRequestMessage, Task> authenticateRequest;

        public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticateRequest)
        {
            this.authenticateRequest = authenticateRequest;
        }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            return this.authenticateRequest(request);
        }
    }

    /// <summary>A service answer other than 2xx.</summary>
    public class ServiceException : Exception
    {
        /// <summary>
        /// Only the message is kept here: the status code, the reason phrase and the raw answer
        /// body. The library's ServiceException also exposes the parsed error through its Error
        /// property, which this stub lacks. Callers here can therefore tell failures apart only by
        /// the message text.
        /// </summary>
        public ServiceException(string message) : base(message)
        {
        }
    }

    public class DriveItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public Folder Folder { get; set; }

        public File File { get; set; }
    }

    public class Folder
    {
    }

    public class File
    {
    }

    public class UploadSession
    {
        /// <summary>
        /// Only the upload address is read from the answer. The library's UploadSession also
        /// carries NextExpectedRanges and ExpirationDateTime, and the library's upload task uses
        /// NextExpectedRanges to decide which bytes to send next.
        /// </summary>
        public string UploadUrl { get; set; }
    }

    /// <summary>The entry point: the signed-in user's drive, or the default drive.</summary>
    public class GraphServiceClient
    {
        private readonly string baseUrl;

        private readonly IAuthenticationProvider authenticationProvider;

        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider)
        {
            this.baseUrl = baseUrl.TrimEnd('/');
            this.authenticationProvider = authenticationProvider;
        }

        public UserRequestBuilder Me
        {
            get { return new UserRequestBuilder(this.baseUrl + "/me", this.authenticationProvider); }
        }

        public DriveRequestBuilder Drive
        {
            get { return new DriveRequestBuilder(this.baseUrl + "/drive", this.authenticationProvider); }
        }
    }

    /// <summary>A request address and the provider that signs requests to it.</summary>
    public abstract class BaseRequestBuilder
    {
        protected BaseRequestBuilder(string requestUrl, IAuthenticationProvider authenticationProvider)
        {
            this.RequestUrl = requestUrl;
            this.AuthenticationProvider = authenticationProvider;
        }

        public string RequestUrl { get; private set; }

        protected IAuthenticationProvider AuthenticationProvider { get; private set; }

        protected Task<T> SendAsync<T>(HttpMethod method, HttpContent content)
        {
            return GraphHttp.SendAsync<T>(method, this.RequestUrl, content, this.AuthenticationProvider);
        }
    }

    public class UserRequestBuilder : BaseRequestBuilder
    {
        public UserRequestBuilder(string requestUrl, IAuthenticationProvider authenticationProvider)
            : base(requestUrl, authenticationProvider)
        {
        }

        public DriveRequestBuilder Drive
        {
            get { return new DriveRequestBuilder(this.RequestUrl + "/drive", this.AuthenticationProvider); }
        }
    }

    public class DriveRequestBuilder : BaseRequestBuilder
    {
        public DriveRequestBuilder(string requestUrl, IAuthenticationProvider authenticationProvider)
            : base(requestUrl, authenticationProvider)
        {
        }

        public IDriveItemRequestBuilder Root
        {
            get { return new DriveItemRequestBuilder(this.RequestUrl + "/root", this.AuthenticationProvider); }
        }

        public DriveItemsCollectionRequestBuilder Items
        {
            get { return new DriveItemsCollectionRequestBuilder(this.RequestUrl + "/items", this.AuthenticationProvider); }
        }
    }

    public class DriveItemsCollectionRequestBuilder : BaseRequestBuilder
    {
        public DriveItemsCollectionRequestBuilder(string requestUrl, IAuthenticationProvider authenticationProvider)
            : base(requestUrl, authenticationProvider)
        {
        }

        public IDriveItemRequestBuilder this[string id]
        {
            get { return new DriveItemRequestBuilder(this.RequestUrl + "/" + Uri.EscapeDataString(id), this.AuthenticationProvider); }
        }
    }

    public interface IDriveItemRequestBuilder
    {
        DriveItemChildrenCollectionRequestBuilder Children { get; }

        DriveItemContentRequestBuilder Content { get; }

        IDriveItemRequestBuilder ItemWithPath(string path);

        DriveItemCreateUploadSessionRequestBuilder CreateUploadSession();

        DriveItemRequest Request();
    }

    public class DriveItemRequestBuilder : BaseRequestBuilder, IDriveItemRequestBuilder
    {
        public DriveItemRequestBuilder(string requestUrl, IAuthenticationProvider authenticationProvider)
            : base(requestUrl, authenticationProvider)
        {
        }

        public DriveItemChildrenCollectionRequestBuilder Children
        {
            get { return new DriveItemChildrenCollectionRequestBuilder(this.RequestUrl + "/children", this.AuthenticationProvider); }
        }

        public DriveItemContentRequestBuilder Content
        {
            get { return new DriveItemContentRequestBuilder(this.RequestUrl + "/content", this.AuthenticationProvider); }
        }

        /// <summary>The item at a path below this one: X:/a/b: with each segment escaped.</summary>
        public IDriveItemRequestBuilder ItemWithPath(string path)
        {
            var segments = path.Trim('/').Split('/').Select(Uri.EscapeDataString);
            return new DriveItemRequestBuilder(this.RequestUrl + ":/" + string.Join("/", segments) + ":", this.AuthenticationProvider);
        }

        public DriveItemCreateUploadSessionRequestBuilder CreateUploadSession()
        {
            return new DriveItemCreateUploadSessionRequestBuilder(this.RequestUrl + "/createUploadSession", this.AuthenticationProvider);
        }

        public DriveItemRequest Request()
        {
            return new DriveItemRequest(this.RequestUrl, this.AuthenticationProvider);
        }
    }

    public class DriveItemRequest : BaseRequestBuilder
    {
        public DriveItemRequest(string requestUrl, IAuthenticationProvider authenticationProvider)
            : base(requestUrl, authenticationProvider)
        {
        }

        public Task<DriveItem> GetAsync()
        {
            return this.SendAsync<DriveItem>(HttpMethod.Get, null);
        }

        /// <summary>Creates the item at this request's address.</summary>
        public Task<DriveItem> CreateAsync(DriveItem driveItem)
        {
            var json = JsonConvert.SerializeObject(driveItem, GraphHttp.JsonSettings);
            return this.SendAsync<DriveItem>(HttpMethod.Post, new StringContent(json, Encoding.UTF8, "application/json"));
        }
    }

    public class DriveItemChildrenCollectionRequestBuilder : BaseRequestBuilder
    {
        public DriveItemChildrenCollectionRequestBuilder(string requestUrl, IAuthenticationProvider authenticationProvider)
            : base(requestUrl, authenticationProvider)
        {
        }

        public DriveItemChildrenCollectionRequest Request()
        {
            return new DriveItemChildrenCollectionRequest(this.RequestUrl, this.AuthenticationProvider);
        }
    }

    public class DriveItemChildrenCollectionRequest : BaseRequestBuilder
    {
        public DriveItemChildrenCollectionRequest(string requestUrl, IAuthenticationProvider authenticationProvider)
            : base(requestUrl, authenticationProvider)
        {
        }

        /// <summary>One page of the children; the service's next-page link becomes NextPageRequest.</summary>
        public async Task<DriveItemChildrenCollectionPage> GetAsync()
        {
            var answer = await this.SendAsync<ChildrenPage>(HttpMethod.Get, null);
            var page = new DriveItemChildrenCollectionPage(answer.Value);
            if (answer.NextLink != null)
            {
                page.NextPageRequest = new DriveItemChildrenCollectionRequest(answer.NextLink, this.AuthenticationProvider);
            }

            return page;
        }

        private class ChildrenPage
        {
            public List<DriveItem> Value { get; set; }

            [JsonProperty("@odata.nextLink")]
            public string NextLink { get; set; }
        }
    }

    public class DriveItemChildrenCollectionPage : List<DriveItem>
    {
        public DriveItemChildrenCollectionPage(IEnumerable<DriveItem> items) : base(items)
        {
        }

        /// <summary>The request for the next page, or null on the last page.</summary>
        public DriveItemChildrenCollectionRequest NextPageRequest { get; set; }
    }

    public class DriveItemContentRequestBuilder : BaseRequestBuilder
    {
        public DriveItemContentRequestBuilder(string requestUrl, IAuthenticationProvider authenticationProvider)
            : base(requestUrl, authenticationProvider)
        {
        }

        public DriveItemContentRequest Request()
        {
            return new DriveItemContentRequest(this.RequestUrl, this.AuthenticationProvider);
        }
    }

    public class DriveItemContentRequest : BaseRequestBuilder
    {
        public DriveItemContentRequest(string requestUrl, IAuthenticationProvider authenticationProvider)
            : base(requestUrl, authenticationProvider)
        {
        }

        /// <summary>Sends the stream's bytes as the item's content.</summary>
        public Task<T> PutAsync<T>(Stream content)
        {
            // The content goes out with no Content-Type header, unlike the library's PutAsync,
            // which marks it application/octet-stream.
            return this.SendAsync<T>(HttpMethod.Put, new StreamContent(content));
        }
    }

    public class DriveItemCreateUploadSessionRequestBuilder : BaseRequestBuilder
    {
        public DriveItemCreateUploadSessionRequestBuilder(string requestUrl, IAuthenticationProvider authenticationProvider)
            : base(requestUrl, authenticationProvider)
        {
        }

        public DriveItemCreateUploadSessionRequest Request()
        {
            return new DriveItemCreateUploadSessionRequest(this.RequestUrl, this.AuthenticationProvider);
        }
    }

    public class DriveItemCreateUploadSessionRequest : BaseRequestBuilder
    {
        public DriveItemCreateUploadSessionRequest(string requestUrl, IAuthenticationProvider authenticationProvider)
            : base(requestUrl, authenticationProvider)
        {
        }

        public Task<UploadSession> PostAsync()
        {
            return this.SendAsync<UploadSession>(HttpMethod.Post, new StringContent("{}", Encoding.UTF8, "application/json"));
        }
    }

    public class UploadResult<T>
    {
        public T ItemResponse { get; set; }

        public bool UploadSucceeded
        {
            get { return this.ItemResponse != null; }
        }
    }

    /// <summary>Sends a stream to an upload session in slices; the upload URL takes no Authorization header.</summary>
    public class LargeFileUploadTask<T>
    {
        private readonly UploadSession uploadSession;

        private readonly Stream uploadStream;

        private readonly int maxSliceSize;

        /// <summary>
        /// This stub takes any slice size as given. The library's LargeFileUploadTask throws
        /// ArgumentException unless maxSliceSize is a multiple of 320 KiB, so a size accepted here
        /// may fail against the library.
        /// </summary>
        public LargeFileUploadTask(UploadSession uploadSession, Stream uploadStream, int maxSliceSize)
        {
            this.uploadSession = uploadSession;
            this.uploadStream = uploadStream;
            this.maxSliceSize = maxSliceSize;
        }

        /// <summary>
        /// Sends every slice, each tried up to maxTries times, and reports the bytes sent so far
        /// after each one; the item comes back with the last slice.
        /// </summary>
        public async Task<UploadResult<T>> UploadAsync(IProgress<long> progress, int maxTries)
        {
            long total = this.uploadStream.Length;
            long sent = 0;
            var buffer = new byte[this.maxSliceSize];

            // Slices are read in turn from the stream's current position, and the next expected
            // ranges in a 202 answer are ignored. The library instead reads the session's
            // NextExpectedRanges and seeks the stream to them. Because sent starts at 0 whatever
            // the stream's position, a stream not at its start sends later bytes under ranges that
            // begin at 0.
            while (sent < total)
            {
                int count = 0;
                int read;
                while (count < buffer.Length && (read = this.uploadStream.Read(buffer, count, buffer.Length - count)) > 0)
                {
                    count += read;
                }

                if (count == 0)
                {
                    break;
                }

                HttpResponseMessage response;
                for (int attempt = 1; ; attempt++)
                {
                    var slice = new ByteArrayContent(buffer, 0, count);
                    slice.Headers.ContentRange = new ContentRangeHeaderValue(sent, sent + count - 1, total);
                    try
                    {
                        response = await GraphHttp.SendAsync(HttpMethod.Put, this.uploadSession.UploadUrl, slice, null);
                        break;
                    }
                    catch (ServiceException) when (attempt < maxTries)
                    {
                    }
                }

                sent += count;
                progress?.Report(sent);

                using (response)
                {
                    if (response.StatusCode != HttpStatusCode.Accepted)
                    {
                        return new UploadResult<T> { ItemResponse = await GraphHttp.ReadAsync<T>(response) };
                    }
                }
            }

            return new UploadResult<T>();
        }

        public Task DeleteSessionAsync()
        {
            return GraphHttp.SendAsync<object>(HttpMethod.Delete, this.uploadSession.UploadUrl, null, null);
        }
    }

    public static class UrlHelper
    {
        /// <summary>The URL's query options, or else its fragment's, by name.</summary>
        public static IDictionary<string, string> GetQueryOptions(Uri resultUri)
        {
            var options = new Dictionary<string, string>();
            string query = resultUri.Query.TrimStart('?');
            if (query.Length == 0)
            {
                query = resultUri.Fragment.TrimStart('#');
            }

            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split(new[] { '=' }, 2);
                options[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
            }

            return options;
        }
    }

    /// <summary>Sends requests and turns any non-2xx answer into a ServiceException.</summary>
    internal static class GraphHttp
    {
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
        };

        private static readonly HttpClient Client = new HttpClient();

        internal static async Task<T> SendAsync<T>(HttpMethod method, string url, HttpContent content, IAuthenticationProvider authenticationProvider)
        {
            using (var response = await SendAsync(method, url, content, authenticationProvider))
            {
                return await ReadAsync<T>(response);
            }
        }

        internal static async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent content, IAuthenticationProvider authenticationProvider)
        {
            var request = new HttpRequestMessage(method, url) { Content = content };
            if (authenticationProvider != null)
            {
                await authenticationProvider.AuthenticateRequestAsync(request);
            }

            var response = await Client.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                string message = (int)response.StatusCode + " " + response.ReasonPhrase + ": " + await response.Content.ReadAsStringAsync();
                response.Dispose();
                throw new ServiceException(message);
            }

            return response;
        }

        internal static async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(), JsonSettings);
        }
    }
}
