// Stand-in for the Application Insights ingestion endpoint, which can't be had here. It listens on
// the loopback prefix it is given, takes POST /v2/track (one JSON item a line, gzip-compressed
// where Content-Encoding says so), prints each item on a line of its own and keeps it in Items,
// and answers 200 with every item accepted.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Ingestion
{
    public class IngestionServer : IDisposable
    {
        private readonly HttpListener listener = new();

        public ConcurrentQueue<string> Items { get; } = new();

        public IngestionServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) { return; } // the listener was closed
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/v2/track")
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }

            Stream body = request.InputStream;
            if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
            {
                body = new GZipStream(body, CompressionMode.Decompress);
            }
            string[] lines;
            using (var reader = new StreamReader(body))
            {
                lines = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }
            foreach (string line in lines)
            {
                Items.Enqueue(line);
                Console.WriteLine(line);
            }

            byte[] answer = Encoding.UTF8.GetBytes($"{{\"itemsReceived\":{lines.Length},\"itemsAccepted\":{lines.Length},\"errors\":[]}}");
            response.ContentType = "application/json";
            response.OutputStream.Write(answer);
            response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
