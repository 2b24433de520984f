/*
 * Sends one HTTP request through one of two stacks, the Crestron HttpsClient or .NET
 * HttpWebRequest, and remembers which one worked. Send tries the remembered stack first and then
 * the other one, and records the stack that succeeds for later calls. The shared fields
 * useWebRequest and activeStack are guarded by syncRoot. The lock is held only to read the
 * preference and to record a success, never during network I/O. Both stacks report any received
 * HTTP status, including 4xx and 5xx, as success, so false means no status came back at all.
 * DeserializeJson turns a response body into a data-contract object, or returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using Crestron.SimplSharp.Net.Https;
using Resources;

namespace AdbClient
{
    internal static class HttpHelper
    {
        /// <summary>
        /// Guards useWebRequest and activeStack, which Send updates together inside one lock so
        /// readers never see a mismatched pair.
        /// </summary>
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Starts false, so the very first Send tries HttpsClient before HttpWebRequest.
        /// </summary>
        private static bool useWebRequest;
        /// <summary>
        /// Stays null until some Send succeeds, so until then ActiveStack reports CachedString0.
        /// </summary>
        private static string activeStack;

        internal static string ActiveStack
        {
            get
            {
                lock (syncRoot) return activeStack ?? StringTable.CachedString0();
            }
        }

        internal static bool Send(string method, string url, string headerName, string headerValue, string contentType,
            byte[] body, int timeoutSeconds, bool ignoreCertificateErrors, out int statusCode, out string responseBody, out string error)
        {
            bool preferWebRequest;
            // Takes a copy under the lock so no lock is held across the network calls. With
            // concurrent callers, the last one to succeed sets the preference.
            lock (syncRoot) preferWebRequest = useWebRequest;

            var errors = new List<string>();

            // Each stack is tried exactly once, preferred first. For example, with
            // preferWebRequest false the order is HttpsClient, then HttpWebRequest. Each attempt
            // overwrites statusCode and responseBody.
            foreach (bool viaWebRequest in new[] { preferWebRequest, !preferWebRequest })
            {
                string attemptError;
                if (viaWebRequest ? SendWithWebRequest(method, url, headerName, headerValue, contentType, body, timeoutSeconds, ignoreCertificateErrors, out statusCode, out responseBody, out attemptError) :
                    SendWithHttpsClient(method, url, headerName, headerValue, contentType, body, timeoutSeconds, ignoreCertificateErrors, out statusCode, out responseBody, out attemptError))
                {
                    lock (syncRoot)
                    {
                        useWebRequest = viaWebRequest;
                        activeStack = viaWebRequest ? StringTable.CachedString2() : StringTable.CachedString1();
                    }
                    error = null;
                    return true;
                }

                // Failure messages are collected in the order the stacks were tried, so the
                // combined error lists the preferred stack first.
                errors.Add(attemptError);
            }

            statusCode = 0;
            responseBody = null;
            // Reached only when both stacks failed. The message is CachedString3, the URL's host,
            // CachedString4, then both attempt errors joined by CachedString5.
            error = StringTable.CachedString3() + new Uri(url).Host + StringTable.CachedString4() + string.Join(StringTable.CachedString5(), errors.ToArray());
            return false;
        }

        private static bool SendWithHttpsClient(string method, string url, string headerName, string headerValue, string contentType,
                              byte[] body, int timeoutSeconds, bool ignoreCertificateErrors, out int statusCode, out string responseBody, out string error)
        {
            statusCode = 0;
            responseBody = null;
            error = null;

            try
            {
                using (var client = new HttpsClient())
                {
                    // A single flag turns off both certificate-chain and host-name checks.
                    client.PeerVerification = !ignoreCertificateErrors;
                    client.HostVerification = !ignoreCertificateErrors;
                    client.KeepAlive = false;

                    client.TimeoutEnabled = true;
                    // HttpsClient takes the timeout in seconds, while SendWithWebRequest converts
                    // the same value to milliseconds.
                    client.Timeout = timeoutSeconds;

                    var request = new HttpsClientRequest();
                    request.Url.Parse(url);
                    // Only two verbs are possible here: a method equal to CachedString6 becomes
                    // Post, and anything else becomes Get.
                    request.RequestType = method == StringTable.CachedString6() ?
                        Crestron.SimplSharp.Net.Https.RequestType.Post : Crestron.SimplSharp.Net.Https.RequestType.Get;

                    if (headerName != null)
                    {
                        request.Header.SetHeaderValue(headerName, headerValue);
                    }

                    if (body != null)
                    {
                        request.Header.ContentType = contentType;
                        request.ContentSource = ContentSource.ContentBytes;
                        request.ContentBytes = body;
                    }

                    var response = client.Dispatch(request);
                    // Any positive code counts as a received response, so an error status such as
                    // 404 still returns true along with its body.
                    if (response != null && response.Code > 0)
                    {
                        statusCode = response.Code;
                        responseBody = response.ContentString;
                        return true;
                    }

                    error = StringTable.CachedString7();
                }
            }
            catch (HttpsException httpsException)
            {
                // HttpsClient may report an error status by throwing. When the exception carries a
                // response, it is returned like a normal one.
                if (httpsException.Response != null && httpsException.Response.Code > 0)
                {
                    statusCode = httpsException.Response.Code;
                    responseBody = httpsException.Response.ContentString;
                    return true;
                }

                error = StringTable.CachedString8() + httpsException.Message;
            }
            catch (Exception exception)
            {
                error = StringTable.CachedString8() + exception.Message;
            }

            return false;
        }

        private static bool SendWithWebRequest(string method, string url, string headerName, string headerValue, string contentType,
                              byte[] body, int timeoutSeconds, bool ignoreCertificateErrors, out int statusCode, out string responseBody, out string error)
        {
            statusCode = 0;
            responseBody = null;
            error = null;

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;

                if (headerName != null)
                {
                    request.Headers[headerName] = headerValue;
                }

                if (ignoreCertificateErrors)
                {
                    // The callback accepts every certificate, and it is set on this request only.
                    request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                }

                // Seconds become milliseconds for both limits. For example, 30 gives 30000 ms for
                // connecting and for each stream read or write.
                request.Timeout = request.ReadWriteTimeout = timeoutSeconds * 1000;
                request.KeepAlive = false;
                // With Expect100Continue off, the body goes out at once instead of waiting for an
                // interim 100 response.
                request.ServicePoint.Expect100Continue = false;

                if (body != null)
                {
                    request.ContentType = contentType;
                    request.ContentLength = body.Length;

                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                else if (method == StringTable.CachedString6())
                {
                    // When the method equals the CachedString6 value but there is no body, a
                    // length of zero is still declared.
                    request.ContentLength = 0;
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return ReadResponse(response, out statusCode, out responseBody);
                }
            }
            catch (WebException e)
            {
                // HttpWebRequest throws on error statuses. If a response is attached, it is read
                // and disposed exactly like a successful one.
                var errorResponse = e.Response as HttpWebResponse;
                if (errorResponse != null)
                {
                    using (errorResponse)
                    {
                        return ReadResponse(errorResponse, out statusCode, out responseBody);
                    }
                }

                // e.Status gives the failure category, such as a timeout or a name-resolution
                // failure, ahead of the message text.
                error = StringTable.CachedString9() + e.Status.ToString() + StringTable.CachedString10() + e.Message;
            }
            catch (Exception e)
            {
                error = StringTable.CachedString9() + e.Message;
            }

            return false;
        }

        private static bool ReadResponse(HttpWebResponse response, out int statusCode, out string responseBody)
        {
            // The body is decoded as UTF-8 whatever charset the response declares.
            statusCode = (int)response.StatusCode;
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                responseBody = reader.ReadToEnd();
            }
            return true;
        }

        internal static T DeserializeJson<T>(string json) where T : class
        {
            // Null or empty input returns null without calling the serializer.
            if (string.IsNullOrEmpty(json)) return default(T);

            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T;
                }
            }
            catch (Exception)
            {
                // Any parse failure also returns null, so a caller cannot tell malformed JSON
                // apart from an empty body.
                return default(T);
            }
        }
    }
}
