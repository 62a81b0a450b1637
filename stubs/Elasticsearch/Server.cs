// Stand-in for an Elasticsearch server: answers the calls of NEST 7.17.5, keeps and prints the documents.
using System.Net;
using System.Text;

namespace Elasticsearch
{
    public class Server
    {
        private readonly HttpListener _listener = new();

        public Server(string uri)
        {
            _listener.Prefixes.Add(uri);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public Dictionary<string, List<string>> Indices { get; } = new();

        public static void Main(string[] args)
        {
            new Server(args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (true)
            {
                var context = _listener.GetContext();
                var method = context.Request.HttpMethod;
                var index = context.Request.Url.AbsolutePath.Trim('/');
                var response = context.Response;
                response.Headers["X-Elastic-Product"] = "Elasticsearch";
                response.ContentType = "application/json";
                if (method == "HEAD")
                {
                    response.StatusCode = Indices.ContainsKey(index) ? 200 : 404;
                }
                else if (method == "PUT")
                {
                    // Creating an index that already exists answers 200 here, while Elasticsearch
                    // answers 400.
                    Indices.TryAdd(index, new());
                }
                else if (method == "POST" && index.EndsWith("/_doc"))
                {
                    var document = new StreamReader(context.Request.InputStream).ReadToEnd();
                    index = index[..^5];
                    // A document for an index that was never created throws here, while
                    // Elasticsearch by default creates the index.
                    Indices[index].Add(document);
                    Console.WriteLine($"{index}: {document}");
                    response.StatusCode = 201;
                }
                else if (method != "GET" || index != "")
                {
                    response.StatusCode = 400;
                }

                response.Close(Encoding.UTF8.GetBytes(index == "" ? "{\"version\":{\"number\":\"7.17.5\"}}" : "{}"), false);
            }
        }
    }
}
