// Stands in for the processor's SDK (Crestron.SimplSharp.Net.Https): Dispatch makes the real
// request with System.Net.Http.
using System;
using System.Net.Http;
using System.Net.Security;

namespace Crestron.SimplSharp.Net.Https
{
    public enum RequestType
    {
        Get,
        Post,
    }

    public enum ContentSource
    {
        ContentBytes,
    }

    public sealed class UrlParser
    {
        internal Uri Uri;

        public void Parse(string url) => Uri = new Uri(url);
    }

    public sealed class HttpsHeaderCollection
    {
        internal string Name, Value;

        public string ContentType { get; set; }

        public void SetHeaderValue(string name, string value)
        {
            // Only the last name and value set are kept, so a second call replaces the first
            // header. The SDK's collection holds several headers.
            Name = name;
            Value = value;
        }
    }

    public sealed class HttpsClientRequest
    {
        public UrlParser Url { get; } = new UrlParser();

        public RequestType RequestType { get; set; }

        public HttpsHeaderCollection Header { get; } = new HttpsHeaderCollection();

        public ContentSource ContentSource { get; set; }

        public byte[] ContentBytes { get; set; }
    }

    public sealed class HttpsClientResponse
    {
        public int Code { get; internal set; }

        public string ContentString { get; internal set; }
    }

    public sealed class HttpsException : Exception
    {
        public HttpsException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public HttpsClientResponse Response { get; }
    }

    public sealed class HttpsClient : IDisposable
    {
        public bool PeerVerification { get; set; } = true;

        public bool HostVerification { get; set; } = true;

        public bool KeepAlive { get; set; }

        public bool TimeoutEnabled { get; set; }

        /// <summary>Seconds.</summary>
        public int Timeout { get; set; }

        /// <summary>Sends the request and returns the server's answer, whatever its status;
        /// a request that gets no answer throws HttpsException.</summary>
        public HttpsClientResponse Dispatch(HttpsClientRequest request)
        {
            var handler = new HttpClientHandler();
            if (!PeerVerification || !HostVerification)
            {
                // Without peer verification any certificate passes; without host verification only
                // a name that does not match is let through.
                handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                    !PeerVerification || (errors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None;
            }
            using (var client = new HttpClient(handler))
            using (var message = new HttpRequestMessage(request.RequestType == RequestType.Post ? HttpMethod.Post : HttpMethod.Get, request.Url.Uri))
            {
                if (TimeoutEnabled && Timeout > 0)
                    client.Timeout = TimeSpan.FromSeconds(Timeout);
                message.Headers.ConnectionClose = !KeepAlive;
                if (request.Header.Name != null)
                    message.Headers.TryAddWithoutValidation(request.Header.Name, request.Header.Value);
                // The body is sent whenever ContentBytes is set, and ContentSource is ignored. The
                // SDK chooses the request body by ContentSource.
                if (request.ContentBytes != null)
                {
                    message.Content = new ByteArrayContent(request.ContentBytes);
                    if (request.Header.ContentType != null)
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", request.Header.ContentType);
                }
                try
                {
                    using (HttpResponseMessage response = client.SendAsync(message).GetAwaiter().GetResult())
                    {
                        return new HttpsClientResponse
                        {
                            Code = (int)response.StatusCode,
                            ContentString = response.Content.ReadAsStringAsync().GetAwaiter().GetResult(),
                        };
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
                {
                    throw new HttpsException(ex.Message, ex);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
