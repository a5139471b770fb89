/*
 * Wraps a single HTTP call. The constructor builds the request from the verb, URI and headers, and
 * CreateRequest can attach an object serialized as a JSON body. MakeRequest then sends it
 * synchronously through a shared client and converts the response text to the requested type.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace Dorrevio.Net.ExternalAPIs
{
    public enum HttpVerbs { GET, POST, PUT }

    public class ServiceRequest
    {
        /// <summary>
        /// A single client is shared by every instance, so connections are reused across requests.
        /// </summary>
        private static readonly HttpClient _mClient = new HttpClient();
        private readonly HttpRequestMessage request;

        public ServiceRequest(Uri uri, HttpVerbs verb, NameValueCollection headers)
        {
            request = new HttpRequestMessage(new HttpMethod(verb.ToString()), uri);
            if (headers != null)
                foreach (string name in headers)
                    request.Headers.Add(name, headers[name]);
        }

        public void CreateRequest(object body)
        {
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        public T MakeRequest<T>(bool throwOnError)
        {
            HttpResponseMessage response = _mClient.Send(request);
            // The body is read before the status check so that an error message can include it.
            string text = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();

            if (throwOnError && !response.IsSuccessStatusCode)
                throw new HttpRequestException($"{request.Method} {request.RequestUri} failed: {(int)response.StatusCode} {response.StatusCode}: {text}");

            // String targets get the raw text with no JSON parsing. When throwOnError is false,
            // error bodies are deserialized like any other.
            if (typeof(T) == typeof(string))
                return (T)(object)text;
            return JsonConvert.DeserializeObject<T>(text);
        }
    }
}
