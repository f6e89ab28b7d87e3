/*
 * Sends requests and receives responses for the store over HTTP using one HttpClient with a native
 * message handler and a five-minute timeout. Request bodies are serialized with BoisSerializer for
 * the "V2" format and sent with a custom content type; responses are decoded back with the same
 * serializer. Before each request, BeforeRequest is raised and any headers it supplies are copied
 * onto the client's default headers. After each successful response, Set-Cookie values are copied
 * into the default Cookie header. Because both are default headers of the shared client, they
 * carry over to every later request until replaced.
 */
using Velvobex.Portable.Serialization;
using System;
using System.Threading.Tasks;
using System.Net.Http;
using Velvobex.Portable.Database;
using System.IO;
using Velvobex.Portable.Synchronization;
using System.Collections.Generic;
using Velvobex.Portable.Net;
using System.Net.Http.Headers;
using ModernHttpClient;
using Velvobex.Portable;

namespace Velvobex.Store.Business.Net
{
    public class GZipHttpTransport : ITransport, IDisposable
    {
        private HttpClient client;
        public const string Version = "V2";
        /// <summary>
        /// Declared but not read in this code.
        /// </summary>
        private Guid? _deviceIdentifier;

        /// <summary>
        /// Used both as the Accept header and as the Content-Type of posted bodies.
        /// </summary>
        private string GetAcceptHeader()
        {
            return "application/velvobexV2";
        }


        /// <summary>
        /// Subscribers fill OnBeforeRequestEventArgs.Headers; each entry replaces a default header
        /// with the same name.
        /// </summary>
        public event EventHandler<OnBeforeRequestEventArgs> BeforeRequest;


        public GZipHttpTransport()
        {
            // One client is reused for every call, which is what lets default headers and cookies
            // persist between requests.
            client = new HttpClient(new NativeMessageHandler());
            client.Timeout = new TimeSpan(0, 5, 0);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(GetAcceptHeader()));
        }



        public async Task<EntityCollection<EntityStub>> GetEntities(string url)
        {
            AddDefaultHeadersAndCookies(url);
            // Any non-success status throws through EnsureSuccessStatusCode before cookies are
            // read or the body is decoded.
            using (var response = await client.GetAsync(new Uri(url)))
            {
                response.EnsureSuccessStatusCode();
                ExtractCookiesAndAddToContainer(response);
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    return DeserializeEntities(stream);
                }
            }
        }

        public async Task<TR> Get<TR>(string url)
        {
            AddDefaultHeadersAndCookies(url);
            using (var response = await client.GetAsync(new Uri(url)))
            {
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read as text. If reading it fails, the message falls back
                    // to the status code alone.
                    string content;
                    try
                    {
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                content = reader.ReadToEnd();
                            }
                        }
                    }
                    catch
                    {
                        content = null;

                    }

                    if (content == null)
                    {
                        throw new Exception("Server returned error " + response.StatusCode);

                    }
                    throw new Exception("Server returned error.\n" + content);
                }

                ExtractCookiesAndAddToContainer(response);
                using (var rs = await response.Content.ReadAsStreamAsync())
                {
                    // An empty body yields default(TR), meaning null for reference types and 0 for
                    // numeric types.
                    if (rs.Length == 0)
                        return default;
                    return Deserialize<TR>(rs);
                }
            }
        }



        public async Task Post(string url, Action<Stream> stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The whole body is buffered in memory first. Rewinding to position 0 matters
                // because StreamContent sends from the current position, so without it the body
                // would go out empty.
                stream(ms);
                ms.Flush();
                ms.Position = 0;
                using (StreamContent content = new StreamContent(ms))
                {
                    content.Headers.Add("Content-Type", GetAcceptHeader());
                    using (HttpRequestMessage requestMsg = new HttpRequestMessage(HttpMethod.Post, new Uri(url)))
                    {
                        // Called before SendAsync, so headers from BeforeRequest are on the client
                        // when this message is sent.
                        AddDefaultHeadersAndCookies(url);
                        requestMsg.Content = content;
                        using (var response = await client.SendAsync(requestMsg))
                        {
                            response.EnsureSuccessStatusCode();
                            ExtractCookiesAndAddToContainer(response);
                            // The response body is opened and ignored; only the status and cookies
                            // matter here.
                            using (var rstm = await response.Content.ReadAsStreamAsync())
                            {
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same as Post, except the response body is decoded into TR instead of being discarded.
        /// </summary>
        public async Task<TR> Post<TR>(string url, Action<Stream> stream)
        {
            return await PostInternal<TR>(url, stream);
        }
        private async Task<TR> PostInternal<TR>(string url, Action<Stream> stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                stream(ms);
                ms.Flush();
                ms.Position = 0;
                using (StreamContent content = new StreamContent(ms))
                {
                    content.Headers.Add("Content-Type", GetAcceptHeader());
                    using (HttpRequestMessage requestMsg = new HttpRequestMessage(HttpMethod.Post, new Uri(url)))
                    {
                        AddDefaultHeadersAndCookies(url);
                        requestMsg.Content = content;
                        using (var response = await client.SendAsync(requestMsg))
                        {
                            response.EnsureSuccessStatusCode();
                            ExtractCookiesAndAddToContainer(response);
                            using (var rstm = await response.Content.ReadAsStreamAsync())
                            {
                                return Deserialize<TR>(rstm);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Serializes postData with a fresh V2 serializer inside the stream callback, then reuses
        /// the non-generic Post.
        /// </summary>
        public Task Post<T>(string url, T postData)
        {
            return Post(url, (stream) =>
            {
                new BoisSerializer(Version).Serialize(postData, stream);
            });
        }

        public Task<TR> Post<T, TR>(string url, T postData)
        {
            return PostInternal<TR>(url, (stream) =>
            {
                new BoisSerializer(Version).Serialize(postData, stream);
            });
        }

        private T Deserialize<T>(Stream stream)
        {
            return new BoisSerializer(Version).Deserialize<T>(stream);
        }
        private EntityCollection<EntityStub> DeserializeEntities(Stream stream)
        {
            return new BoisSerializer(Version).Deserialize<EntityCollection<EntityStub>>(stream);
        }

        /// <summary>
        /// Copies the headers supplied by BeforeRequest onto the client. A header that is already
        /// present is removed first, so the new value replaces it instead of being appended.
        /// </summary>
        private void AddDefaultHeadersAndCookies(string url)
        {
            var x = new Uri(url).GetLeftPart(UriPartial.Authority);
            OnBeforeRequestEventArgs args = new OnBeforeRequestEventArgs();
            BeforeRequest?.Invoke(this, args);
            if (args.Headers != null)
            {
                foreach (var a in args.Headers)
                {
                    if (client.DefaultRequestHeaders.Contains(a.Key))
                    {
                        client.DefaultRequestHeaders.Remove(a.Key);
                    }
                    client.DefaultRequestHeaders.Add(a.Key, a.Value);
                }
            }

        }

        private void ExtractCookiesAndAddToContainer(HttpResponseMessage response)
        {
            // Each Set-Cookie value is parsed in its own CookieContainer for the scheme and
            // authority of the request. Values that fail to parse are silently skipped by the
            // empty catch.
            if (response.Headers.Contains("Set-Cookie"))
            {
                foreach (var cookie in response.Headers.GetValues("Set-Cookie"))
                {
                    try
                    {
                        System.Net.CookieContainer cookies = new System.Net.CookieContainer();
                        cookies.SetCookies(new Uri(response.RequestMessage.RequestUri.GetLeftPart(UriPartial.Authority)), cookie);
                        var cc = cookies.GetCookies(new Uri(response.RequestMessage.RequestUri.GetLeftPart(UriPartial.Authority)));
                        foreach (System.Net.Cookie co in cc)
                        {
                            // When a cookie survives parsing and is not expired, the raw
                            // Set-Cookie text replaces the default Cookie header. With several
                            // Set-Cookie values, the last valid one wins.
                            if (!co.Expired && cookies.GetCookies(new Uri(response.RequestMessage.RequestUri.GetLeftPart(UriPartial.Authority))).Count > 0)
                            {
                                if (client.DefaultRequestHeaders.Contains("Cookie"))
                                {
                                    client.DefaultRequestHeaders.Remove("Cookie");
                                }
                                client.DefaultRequestHeaders.Add("Cookie", cookie);
                            }
                        }

                    }
                    catch { }
                }
            };
        }


        public void Dispose()
        {
            // After disposal the client field is null, so this transport can't send further
            // requests.
            client?.Dispose();
            client = null;
        }
    }
}
