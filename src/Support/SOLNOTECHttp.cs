/*
 * A small synchronous HTTP client over HttpClient. Link sets the base address and timeout;
 * getString and postString send a request relative to it and return the body, or null when no
 * answer came. Answered, Succeeded, Status and Outcome describe the last request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// HTTP client with a base address, an optional bearer token and the outcome of its last request.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        private readonly bool useCookies;
        private readonly bool acceptJson;
        private HttpClient client;
        private string bearer = string.Empty;

        /// <summary>Console trace</summary>
        public Action<string> onConsole;
        /// <summary>Exception report</summary>
        public Action<string, Exception> onException;

        /// <summary>True when the last request got an answer</summary>
        public bool Answered { get; private set; }
        /// <summary>True when the last request got a 2xx answer</summary>
        public bool Succeeded { get; private set; }
        /// <summary>HTTP status of the last answer, 0 without one</summary>
        public int Status { get; private set; }
        /// <summary>How the last request ended</summary>
        public HttpOutcome Outcome { get; private set; } = HttpOutcome.Later;

        /// <summary>
        /// Constructor
        /// </summary>
        public SOLNOTECHttp(bool useCookies, bool acceptJson)
        {
            this.useCookies = useCookies;
            this.acceptJson = acceptJson;
        }

        /// <summary>
        /// Point the client at a base address with a timeout in seconds.
        /// </summary>
        public void Link(string baseUrl, int timeoutSeconds)
        {
            onConsole?.Invoke($"SOLNOTECHttp > Link | {baseUrl} | {timeoutSeconds}s");
            client?.Dispose();
            client = new HttpClient(new HttpClientHandler { UseCookies = useCookies })
            {
                BaseAddress = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/"),
                Timeout = TimeSpan.FromSeconds(timeoutSeconds)
            };
            if (acceptJson)
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Send the token as bearer authentication with each later request.
        /// </summary>
        public void AddBearerAuthentication(string token)
        {
            onConsole?.Invoke("SOLNOTECHttp > AddBearerAuthentication");
            bearer = token ?? string.Empty;
        }

        /// <summary>
        /// GET a resource; the body, or null without an answer.
        /// </summary>
        public string getString(string resource)
        {
            onConsole?.Invoke($"SOLNOTECHttp > getString | {resource}");
            return send(new HttpRequestMessage(HttpMethod.Get, resource));
        }

        /// <summary>
        /// POST a form-urlencoded body to a resource; the body, or null without an answer.
        /// </summary>
        public string postString(string resource, string form)
        {
            onConsole?.Invoke($"SOLNOTECHttp > postString | {resource}");
            return send(new HttpRequestMessage(HttpMethod.Post, resource)
            {
                Content = new StringContent(form ?? string.Empty, Encoding.UTF8, "application/x-www-form-urlencoded")
            });
        }

        /// <summary>
        /// Url-encode alternating keys and values into a form body.
        /// </summary>
        public static string form(params string[] keyValuePairs)
        {
            var parts = new List<string>();
            for (int i = 0; i + 1 < keyValuePairs.Length; i += 2)
                parts.Add(Uri.EscapeDataString(keyValuePairs[i]) + "=" + Uri.EscapeDataString(keyValuePairs[i + 1] ?? string.Empty));
            return string.Join("&", parts);
        }

        private string send(HttpRequestMessage request)
        {
            Answered = false;
            Succeeded = false;
            Status = 0;
            Outcome = HttpOutcome.Later;
            try
            {
                if (client == null)
                    throw new InvalidOperationException("SOLNOTECHttp is not linked");
                if (bearer != string.Empty)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                using var response = client.Send(request);
                using var reader = new StreamReader(response.Content.ReadAsStream());
                var body = reader.ReadToEnd();
                Answered = true;
                Status = (int)response.StatusCode;
                Succeeded = response.IsSuccessStatusCode;
                Outcome = Succeeded ? HttpOutcome.Success
                    : Status == 401 || Status == 403 ? HttpOutcome.Refused
                    : Status >= 500 || Status == (int)HttpStatusCode.TooManyRequests ? HttpOutcome.Later
                    : HttpOutcome.Failed;
                return body;
            }
            catch (Exception e) when (e is HttpRequestException || e is System.Threading.Tasks.TaskCanceledException || e is IOException)
            {
                onConsole?.Invoke($"SOLNOTECHttp > no answer | {request.RequestUri} | {e.Message}");
            }
            catch (Exception e)
            {
                onException?.Invoke($"SOLNOTECHttp > {request.RequestUri}", e);
            }
            finally
            {
                request.Dispose();
            }
            return null;
        }

        /// <summary>
        /// Release the client.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECHttp > Dispose");
            client?.Dispose();
            client = null;
        }
    }
}
