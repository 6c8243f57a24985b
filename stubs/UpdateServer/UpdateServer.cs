// Stand-in for the update servers http://updateNNN.vendor.example, which can't be had here.
// AuDownload reaches it as its HTTP proxy (PROXYENABLED, PROXYESERVER localhost, PROXYPORT),
// so every server name lands here. It serves the files under ROOT:
//   POST /license/landetro.key  302 to the file named by the form field "path"
//   GET  <path>                 ROOT/<path>, with "Range: bytes=N-" answered by 206
// It keeps no licence keys and makes none.
// Start: dotnet run --project stubs/UpdateServer -- ROOT PORT [DROPAFTER [PROXYUSER:PROXYPW]]
//   DROPAFTER: drop the connection after that many bytes of the first whole answer (a broken line)
//   PROXYUSER:PROXYPW: ask for these proxy credentials (407) before serving
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public class UpdateServer
{
    private readonly string root;
    private readonly HttpListener listener = new HttpListener();
    private long dropafter;
    private readonly string proxyauth;

    public UpdateServer(string root, int port, long dropafter, string proxyauth)
    {
        this.root = Path.GetFullPath(root);
        this.dropafter = dropafter;
        this.proxyauth = proxyauth == null ? null : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(proxyauth));
        listener.Prefixes.Add("http://*:" + port + "/");
    }

    public static void Main(string[] args)
    {
        UpdateServer server = new UpdateServer(args[0], int.Parse(args[1]), args.Length > 2 ? long.Parse(args[2]) : 0, args.Length > 3 ? args[3] : null);
        server.Start();
        Console.WriteLine("serving " + server.root + " on port " + args[1]);
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext c;
                try
                {
                    c = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Serve(c.Request, c.Response);
                }
                catch (Exception exc)
                {
                    Console.WriteLine("error: " + exc.Message);
                    c.Response.Abort();
                }
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    private void Serve(HttpListenerRequest request, HttpListenerResponse response)
    {
        string range = request.Headers["Range"];
        Console.WriteLine(request.HttpMethod + " " + request.RawUrl + (range != null ? " Range: " + range : ""));

        if (proxyauth != null && request.Headers["Proxy-Authorization"] != proxyauth)
        {
            response.StatusCode = 407;
            response.AddHeader("Proxy-Authenticate", "Basic realm=\"proxy\"");
            response.Close();
            return;
        }

        if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/license/landetro.key")
        {
            // the plug-in does not URL-encode the form, so fields are taken as they come
            string path = "";
            foreach (string field in new StreamReader(request.InputStream).ReadToEnd().Split('&'))
            {
                if (field.StartsWith("path="))
                    path = field.Substring(5);
            }
            response.Redirect("http://" + request.Headers["Host"] + path);
            response.Close();
            return;
        }

        string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/')));
        if (request.HttpMethod != "GET" || !file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file))
        {
            response.StatusCode = 404;
            response.Close();
            return;
        }

        byte[] data = File.ReadAllBytes(file);
        long start = 0;
        if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
        {
            start = long.Parse(range.Substring(6, range.Length - 7));
            response.StatusCode = 206;
            response.AddHeader("Content-Range", "bytes " + start + "-" + (data.Length - 1) + "/" + data.Length);
        }
        response.ContentType = file.EndsWith(".txt") ? "text/plain" : file.EndsWith(".zip") ? "application/zip" : "application/octet-stream";
        response.ContentLength64 = data.Length - start;
        response.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(file).ToString("R"));

        if (range == null && dropafter > 0 && dropafter < data.Length)
        {
            response.OutputStream.Write(data, 0, (int)dropafter);
            dropafter = 0;
            response.Abort();
            Console.WriteLine("dropped the connection");
            return;
        }
        response.OutputStream.Write(data, (int)start, (int)(data.Length - start));
        response.Close();
    }
}
