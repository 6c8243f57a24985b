// Stand-in for the update servers https://updateNNN.vendor.example, which can't be had here.
// AuDownload reaches it as its HTTP proxy (PROXYENABLED, PROXYESERVER localhost, PROXYPORT),
// so every server name lands here: it answers the CONNECT itself and speaks TLS with a
// certificate for *.vendor.example made at start and written to ROOT.crt (AuHost trusts it
// with SSL_CERT_FILE=ROOT.crt). It serves the files under ROOT:
//   POST /license/landetro.key  302 to the file named by the form field "path"
//   GET  <path>                 ROOT/<path>, with "Range: bytes=N-" answered by 206
// It keeps no licence keys and makes none.
// Start: dotnet run --project stubs/UpdateServer -- ROOT PORT [DROPAFTER [PROXYUSER:PROXYPW]]
//   DROPAFTER: drop the connection after that many bytes of the first whole answer (a broken line)
//   PROXYUSER:PROXYPW: ask for these proxy credentials (407) before tunnelling
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public class UpdateServer
{
    private readonly string root;
    private readonly HttpListener listener = new HttpListener();
    private readonly TcpListener proxy;
    private readonly int innerport;
    private readonly X509Certificate2 certificate;
    private long dropafter;
    private readonly string proxyauth;

    public UpdateServer(string root, int port, long dropafter, string proxyauth)
    {
        this.root = Path.GetFullPath(root);
        this.dropafter = dropafter;
        this.proxyauth = proxyauth == null ? null : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(proxyauth));
        proxy = new TcpListener(IPAddress.Any, port);
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        innerport = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        listener.Prefixes.Add("http://*:" + innerport + "/");

        CertificateRequest request = new CertificateRequest("CN=*.vendor.example", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("*.vendor.example");
        request.CertificateExtensions.Add(san.Build());
        certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        File.WriteAllText(this.root + ".crt", certificate.ExportCertificatePem());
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
        proxy.Start();
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = proxy.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                new Thread(() => Tunnel(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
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
        proxy.Stop();
        listener.Close();
    }

    // Answers a CONNECT, then speaks TLS as the server asked for and hands the requests inside
    // on to the listener, until either side closes.
    private void Tunnel(TcpClient client)
    {
        try
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                string head = "";
                while (!head.EndsWith("\r\n\r\n"))
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                        return;
                    head += (char)b;
                }
                Console.WriteLine(head.Substring(0, head.IndexOf('\r')));

                if (proxyauth != null && !head.Contains("\r\nProxy-Authorization: " + proxyauth + "\r\n"))
                {
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\nContent-Length: 0\r\n\r\n"));
                    return;
                }
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));

                using SslStream tls = new SslStream(stream);
                tls.AuthenticateAsServer(certificate);
                using TcpClient inner = new TcpClient("localhost", innerport);
                Task.WaitAny(tls.CopyToAsync(inner.GetStream()), inner.GetStream().CopyToAsync(tls));
            }
        }
        catch (Exception exc)
        {
            Console.WriteLine("error: " + exc.Message);
        }
    }

    private void Serve(HttpListenerRequest request, HttpListenerResponse response)
    {
        string range = request.Headers["Range"];
        Console.WriteLine(request.HttpMethod + " " + request.RawUrl + (range != null ? " Range: " + range : ""));

        if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/license/landetro.key")
        {
            // the plug-in does not URL-encode the form, so fields are taken as they come
            string path = "";
            foreach (string field in new StreamReader(request.InputStream).ReadToEnd().Split('&'))
            {
                if (field.StartsWith("path="))
                    path = field.Substring(5);
            }
            response.Redirect("https://" + request.Headers["Host"] + path);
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
