/*
 * Runs the program's two REST helpers against a local HttpListener and checks both their answers
 * and the exact requests they sent. Server answers on a background task. It records each request
 * as one line of method, path, Authorization header, content type and body, then replies with a
 * status chosen by the request's position. That positional status is how the download test makes
 * the first tries fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using RestSharp;
using sollaVel.Utils;
using Xunit;

namespace sollaVel.Tests
{
    /// <summary>The two REST calls against a server of the test's own on 127.0.0.1.</summary>
    public class RestTests
    {
        private class Server : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            public readonly List<string> Requests = new List<string>();
            public string Url;

            /// <summary>Answers each request with the next status; the last one repeats.</summary>
            public Server(string body, params HttpStatusCode[] statuses)
            {
                // Port 0 lets the OS pick a free port. The probe is then stopped so that
                // HttpListener can bind that same port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                Task.Run(() =>
                {
                    // The counter i is the request's index and picks its status.
                    for (int i = 0; listener.IsListening; i++)
                    {
                        var context = listener.GetContext();
                        // Each request is recorded before its response is closed, so the list
                        // already holds it once the client has the answer. The lock guards against
                        // the test thread reading the list at the same time.
                        using (var reader = new StreamReader(context.Request.InputStream))
                            lock (Requests)
                                Requests.Add($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {context.Request.Headers["Authorization"]} {context.Request.ContentType} {reader.ReadToEnd()}");
                        // With 500, 500, 200, requests 0 and 1 get 500, and request 2 and any
                        // later one get 200.
                        context.Response.StatusCode = (int)statuses[Math.Min(i, statuses.Length - 1)];
                        byte[] answer = Encoding.UTF8.GetBytes(body);
                        context.Response.OutputStream.Write(answer, 0, answer.Length);
                        context.Response.Close();
                    }
                });
            }

            /// <summary>
            /// Closing the listener stops it listening, which ends the background loop.
            /// </summary>
            public void Dispose() => listener.Close();
        }

        [Fact]
        public void Download_TriesThreeTimesWithTheBearerToken()
        {
            using (var server = new Server("file-content", HttpStatusCode.InternalServerError, HttpStatusCode.InternalServerError, HttpStatusCode.OK))
            {
                // Two 500 answers and then a 200: the helper keeps trying until the third request
                // succeeds, and returns that body.
                Assert.Equal("file-content", RestSharpAPI.CallAPIUsingRestSharp(server.Url, "api/download", "tok", "/hoso/a.xml"));

                Assert.Equal(3, server.Requests.Count);
                // Each try is the same form POST: the path is appended to the base URL, the bearer
                // token is sent, and the path value is URL-encoded.
                Assert.All(server.Requests, r => Assert.Equal("POST /api/download Bearer tok application/x-www-form-urlencoded; charset=utf-8 duongDan=%2Fhoso%2Fa.xml", r));
            }
        }

        [Fact]
        public void Download_WhenNoTryAnswersOk_ReturnsEmpty()
        {
            using (var server = new Server("error", HttpStatusCode.NotFound))
            {
                // Three 404 answers give an empty string, and no fourth try is made.
                Assert.Equal("", RestSharpAPI.CallAPIUsingRestSharp(server.Url, "api/download", "tok", "/hoso/a.xml"));
                Assert.Equal(3, server.Requests.Count);
            }
        }

        [Fact]
        public void CloudCa_PostsTheJsonBody()
        {
            using (var server = new Server("{\"SAD\":\"s1\"}", HttpStatusCode.OK))
            {
                string answer = RestSharpAPI.CallApiToCloudCa(server.Url, "csc/v1/credentials/authorize", "tok", new { credentialID = "c1", numSignatures = 1 });

                Assert.Equal("{\"SAD\":\"s1\"}", answer);
                Assert.StartsWith("POST /csc/v1/credentials/authorize Bearer tok application/json", server.Requests[0]);
                // The anonymous object is sent as JSON, with its properties in declaration order.
                Assert.EndsWith("{\"credentialID\":\"c1\",\"numSignatures\":1}", server.Requests[0]);
            }
        }
    }
}
