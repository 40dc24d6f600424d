/*
 * Extension methods that send an object as a JSON request body and read a JSON response back into
 * a type. The send methods serialize with Newtonsoft.Json's default settings, label the body as
 * UTF-8 JSON and return HttpClient's pending POST or PUT task without awaiting it. ReadAsJsonAsync
 * reads the whole body as text and deserializes it with PayloadSuccessConverter only for accepted
 * content types. Otherwise, or when the text is not valid JSON, it returns the type's default
 * value instead of throwing.
 */
using Newtonsoft.Json;
using TelviVia.Agent.Core.Converters;
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Ingest
{
    public static class HttpClientExtensions
    {
        public static Task<HttpResponseMessage> PostAsJsonAsync<T>(this HttpClient httpClient, string url, T data)
        {
            var dataAsString = JsonConvert.SerializeObject(data);
            var content = new StringContent(dataAsString);
            // StringContent starts out labelled text/plain, so this replaces that header with
            // application/json and a charset of "utf-8".
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = Encoding.UTF8.WebName };
            return httpClient.PostAsync(url, content);
        }

        public static Task<HttpResponseMessage> PutAsJsonAsync<T>(this HttpClient httpClient, string url, T data)
        {
            var dataAsString = JsonConvert.SerializeObject(data);
            var content = new StringContent(dataAsString);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = Encoding.UTF8.WebName };
            return httpClient.PutAsync(url, content);
        }

        public static async Task<T> ReadAsJsonAsync<T>(this HttpContent content)
        {
            try
            {
                // The body is read before the content type is checked, so it is consumed even when
                // default is returned.
                string text = await content.ReadAsStringAsync();
                // Lower-cased substring checks, so parameters such as a charset still match
                // application/json; text/html only matches with exactly "; charset=utf-8". A
                // response with no content type is not accepted.
                if (content.Headers.ContentType != null && (content.Headers.ContentType.ToString().ToLower().Contains("application/json") || content.Headers.ContentType.ToString().ToLower().Contains("application/x-compressed") || content.Headers.ContentType.ToString().ToLower().Contains("text/html; charset=utf-8")))
                {
                    return JsonConvert.DeserializeObject<T>(text, new PayloadSuccessConverter());
                }

                // For reference types this is null, the same result as a JSON body of null.
                return default(T);
            }
            catch (JsonReaderException)
            {
                return default(T);
            }
        }
    }
}
