/*
 * Wraps HttpClient for blocking JSON calls that send a caller-supplied Authorization header, and
 * for OData batch requests. A caller builds one HttpMessageContent per operation with
 * CreateHttpMessageContent, then passes the list to SendBatchRequestAsync. That method nests the
 * parts in one changeset inside a batch, posts it to the $batch endpoint and returns the raw
 * response text. ReadHttpContents and DeserializeToResponse turn a parsed multipart response back
 * into separate HttpResponseMessage objects. Each sending method creates and disposes its own
 * HttpClient and waits on its tasks instead of awaiting them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
namespace AxIntegratorExtension
{
    /// <summary>
    /// A static client for made HHTP calls and handling responses.
    /// </summary>
    public static class JsonHttpClient
    {
        /// <summary>
        /// Get JSON data from a URL and returns the JSON formatted data as a string.
        /// </summary>
        /// <param name="url">URL to get data from.</param>
        /// <returns>A JSON formatted string.</returns>
        public static string GetData(string url, string headerAuthorization)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", headerAuthorization);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                var task = client.GetAsync(url); // .Result will cause a deadlock
                task.Wait();
                var task2 = task.Result.Content.ReadAsStringAsync(); // .Result will cause a deadlock
                task2.Wait();

                // The body is returned whatever the status code, so callers must recognise error
                // payloads themselves.
                return task2.Result;
            }
        }

        public static string PostData(string url, string body, string headerAuthorization, out string statusCode)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", headerAuthorization);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                HttpContent httpContent = new StringContent(body, Encoding.UTF8, "application/json");

                var task = client.PostAsync(url, httpContent);
                task.Wait();
                var task2 = task.Result.Content.ReadAsStringAsync();
                task2.Wait();
                // statusCode holds the HttpStatusCode name, such as "OK" or "NoContent", rather
                // than a number; non-success statuses do not throw, and their body is still
                // returned.
                statusCode = task.Result.StatusCode.ToString();

                return task2.Result;
            }
        }

        public static string DeleteData(string url, string headerAuthorization, out string statusCode)
        {
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", headerAuthorization);
                client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                var task = client.DeleteAsync(url);
                task.Wait();
                var task2 = task.Result.Content.ReadAsStringAsync();
                task2.Wait();
                // The status is reported the same way as in PostData; a DELETE with no response
                // body returns an empty string.
                statusCode = task.Result.StatusCode.ToString();

                return task2.Result;
            }
        }

        /// <summary>
        /// Wraps one request as an application/http part for a batch changeset; contentId numbers
        /// the part within the changeset, and content is the JSON body for methods other than GET.
        /// </summary>
        public static HttpMessageContent CreateHttpMessageContent(HttpMethod httpMethod, string requestUri, int contentId = 0, string content = null)
        {
            var httpRequestMessage = new HttpRequestMessage(httpMethod, requestUri);

            var httpMessageContent = new HttpMessageContent(httpRequestMessage);

            // The Content-Type that HttpMessageContent sets by default is replaced by plain
            // application/http, with binary transfer encoding, which is the form batch parts use.
            httpMessageContent.Headers.Remove("Content-Type");
            httpMessageContent.Headers.Add("Content-Type", "application/http");
            httpMessageContent.Headers.Add("Content-Transfer-Encoding", "binary");
            // PATCH parts ask the service to return the updated entity in their response.
            if (httpMethod.ToString() == "PATCH")
            {
                httpMessageContent.Headers.Add("Prefer", "return=representation");
            }

            // GET parts get an Accept header but no body and no Content-ID; every other method
            // gets a Content-ID, and when content is null or empty no body is attached.
            if (httpMethod == HttpMethod.Get)
            {
                httpRequestMessage.Headers.Add("Accept", "application/json");
            }
            else
            {
                if (!string.IsNullOrEmpty(content))
                {
                    StringContent stringContent = new StringContent(content);
                    stringContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json;type=entry");

                    httpRequestMessage.Content = stringContent;
                }
                httpMessageContent.Headers.Add("Content-ID", contentId.ToString());
            }

            return httpMessageContent;
        }

        /// <summary>
        /// Sends a batch request to an OData-enabled remote service.
        /// </summary>
        /// <param name="httpContents">HTTP requests (HttpMessageContent) to be embedded in a batch request.</param>
        /// <param name="baseUri">The base URI of the remote service.</param>
        /// <param name="headerAuthorization">Authorization header for the request.</param>
        /// <returns>A string formatted as a JSON object.</returns>
        public static string SendBatchRequestAsync(List<HttpMessageContent> httpContents, string baseUri, string headerAuthorization)
        {
            if (httpContents == null)
            {
                throw new ArgumentNullException(nameof(httpContents));
            }

            // New GUID boundaries on each call keep the batch and changeset delimiters distinct
            // from each other and from the part content.
            var batchId = $"batch_{Guid.NewGuid()}";
            var changesetId = $"changeset_{Guid.NewGuid()}";
            var batchContent = new MultipartContent("mixed", batchId);
            var changesetContent = new MultipartContent("mixed", changesetId);

            // All parts go into one changeset, which an OData service processes as a unit, in list
            // order.
            httpContents.ForEach(c => changesetContent.Add(c));

            batchContent.Add(changesetContent);

            return SendBatchRequestAsync(batchContent, baseUri, headerAuthorization);
        }

        /// <summary>
        /// baseUri is joined to "$batch" with no separator, so it must end with a slash:
        /// ".../data/" gives ".../data/$batch"; a malformed result makes the Uri constructor throw.
        /// </summary>
        public static string SendBatchRequestAsync(MultipartContent batchContent, string baseUri, string headerAuthorization)
        {
            var httpRequestMessage = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(baseUri + "$batch")
            };

            httpRequestMessage.Content = batchContent;
            httpRequestMessage.Headers.Add("OData-MaxVersion", "4.0");
            httpRequestMessage.Headers.Add("OData-Version", "4.0");
            httpRequestMessage.Headers.Add("Accept", "application/json");

            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("Authorization", headerAuthorization);
                httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                var task = httpClient.SendAsync(httpRequestMessage);
                task.Wait();

                var task2 = task.Result.Content.ReadAsStringAsync();
                task2.Wait();
                // The combined multipart response comes back as unparsed text; callers that need
                // the individual results must split it themselves.
                return task2.Result;
            }
        }

        /// <summary>
        /// Walks a parsed multipart body depth first, so a batch response that contains a changeset
        /// is flattened into one list in document order; a null provider or null contents give an
        /// empty list.
        /// </summary>
        public static async Task<List<HttpResponseMessage>> ReadHttpContents(MultipartMemoryStreamProvider body)
        {
            List<HttpResponseMessage> results = new List<HttpResponseMessage>();

            if (body?.Contents != null)
            {
                foreach (var httpContent in body.Contents)
                {
                    if (httpContent.IsMimeMultipartContent())
                    {
                        results.AddRange(await ReadHttpContents(await httpContent.ReadAsMultipartAsync()));
                    }
                    else if (httpContent.IsHttpResponseMessageContent())
                    {
                        var responseMessage = await httpContent.ReadAsHttpResponseMessageAsync();
                        if (responseMessage != null)
                        {
                            results.Add(responseMessage);
                        }
                    }
                    else
                    {
                        // Parts that are neither nested multipart nor marked as HTTP responses are
                        // treated as raw HTTP response text and parsed again through
                        // DeserializeToResponse.
                        var responseMessage = DeserializeToResponse(await httpContent.ReadAsStreamAsync());

                        if (responseMessage != null)
                        {
                            results.Add(responseMessage);
                        }
                    }
                }
            }
            return results;
        }

        public static HttpResponseMessage DeserializeToResponse(Stream stream)
        {
            // Buffers the stream from its current position to the end, then labels the bytes as an
            // HTTP response message so the formatter will parse them, blocking until parsing
            // finishes.
            var response = new HttpResponseMessage();
            MemoryStream memoryStream = new MemoryStream();

            stream.CopyTo(memoryStream);
            response.Content = new ByteArrayContent(memoryStream.ToArray());
            response.Content.Headers.Add("Content-Type", "application/http;msgtype=response");

            return response.Content.ReadAsHttpResponseMessageAsync().Result;
        }
    }
}
