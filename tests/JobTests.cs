/*
 * Runs the AuHost apphost as a child process with KEY=VALUE arguments, against an UpdateServer on
 * a free port that acts as its proxy. Publish writes a version's revision file and archive under
 * root/updates, and Diff puts bsdiff patches beside them. Run gathers the printed results, the
 * exit code, the UpdateState sequence and the stderr trace. The work directory persists across the
 * Runs of one test, so a later Run builds on what an earlier one left. Dispose stops the server
 * and deletes everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using LANDETRO.Common.AutoUpdate;
using Xunit;

// Each test runs the AuHost apphost, as the update core would run the plug-in, against the
// update server stand-in started here on update data that the test makes.
public class JobTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temp directory.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("audownload").FullName;
    private readonly string root;
    private readonly string engine;
    private readonly int port = FreePort();
    private UpdateServer server;
    private string trace;

    public JobTests()
    {
        // root is dir/root/updates, while the server serves dir/root, so AuHost's REMOTEPATH
        // "/updates" lands here.
        root = Directory.CreateDirectory(Path.Combine(dir, "root", "updates")).FullName;
        // This is WORKINGDIRECTORYBASE from Run plus AuHost's ENGINEID "engine"; the tests look
        // here for the plug-in's local files.
        engine = Path.Combine(dir, "work", "engine");
    }

    public void Dispose()
    {
        // server stays null in tests that never call Serve.
        server?.Stop();
        Directory.Delete(dir, true);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose a port. The listener stops at once so that UpdateServer can
        // bind the port later.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private void Serve(long dropafter = 0, string proxyauth = null)
    {
        // UpdateServer writes its certificate to dir/root.crt, the file that Run passes to AuHost
        // in SSL_CERT_FILE. A new call rewrites it.
        server = new UpdateServer(Path.Combine(dir, "root"), port, dropafter, proxyauth);
        server.Start();
    }

    private static byte[] Zip(params (string name, byte[] data)[] entries)
    {
        MemoryStream ms = new MemoryStream();
        using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            foreach ((string name, byte[] data) in entries)
            {
                using Stream s = zip.CreateEntry(name).Open();
                s.Write(data);
            }
        }
        // Reads the bytes only after the using block, because ZipArchive writes its central
        // directory when it is disposed.
        return ms.ToArray();
    }

    // Puts version v on the server: app_current_revision.txt and app_current_version.zip,
    // which holds that file and the payload app.zip. Returns the payload.
    private byte[] Publish(uint version, string entry = "hello.txt", string md5 = null, uint oldestpatch = 1)
    {
        // The payload holds one entry whose text is "version N"; Payload reads that text back.
        byte[] payload = Zip((entry, Encoding.ASCII.GetBytes("version " + version)));
        // The MD5 is Base64 of the payload's hash unless md5 is given. Tests pass a mismatching
        // value to make the check fail.
        string revision = "[versiononfo]\nversion=" + version + "\nMD5=" + (md5 ?? Convert.ToBase64String(MD5.HashData(payload))) +
            "\noldestpatch=" + oldestpatch + "\nnopatch=0\ndiffmethod=bsdiff\n";
        File.WriteAllText(Path.Combine(root, "app_current_revision.txt"), revision);
        // The revision text goes both beside the archive and inside it, next to app.zip.
        File.WriteAllBytes(Path.Combine(root, "app_current_version.zip"), Zip(("app.zip", payload), ("app_current_revision.txt", Encoding.ASCII.GetBytes(revision))));
        return payload;
    }

    // A bsdiff patch from one payload to another, on the server under name
    private void Diff(byte[] from, byte[] to, string name)
    {
        // bsdiff works on files, so both payloads are written to scratch files in dir first.
        File.WriteAllBytes(Path.Combine(dir, "from"), from);
        File.WriteAllBytes(Path.Combine(dir, "to"), to);
        // Waits for bsdiff to exit, so the patch exists before the next Run asks for it.
        Process.Start("bsdiff", new[] { Path.Combine(dir, "from"), Path.Combine(dir, "to"), Path.Combine(root, name) }).WaitForExit();
    }

    // Runs AuHost with these KEY=VALUE settings; returns the KEY=VALUE lines it prints
    private Dictionary<string, string> Run(params string[] settings)
    {
        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "AuHost"));
        // The fixed settings come first; AuHost keeps the last value for a key, so "MAXTRIES=2"
        // replaces MAXTRIES=1.
        foreach (string s in new[] { "WORKINGDIRECTORYBASE=" + Path.Combine(dir, "work"), "PROXYPORT=" + port, "MAXTRIES=1" }.Concat(settings))
        {
            psi.ArgumentList.Add(s);
        }
        psi.Environment["SSL_CERT_FILE"] = Path.Combine(dir, "root.crt");
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        Process p = Process.Start(psi);
        // stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and stall the child.
        var stderr = p.StandardError.ReadToEndAsync();
        string[] lines = p.StandardOutput.ReadToEnd().Split('\n');
        p.WaitForExit();
        trace = stderr.Result;
        // Keys each line that contains '=' by the text before its first '=', e.g.
        // "AUUPDATEDDIFF=True" becomes AUUPDATEDDIFF → "True".
        Dictionary<string, string> result = lines.Where(l => l.Contains('=')).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        result["EXITCODE"] = p.ExitCode.ToString();
        // Keeps the third word of each UpdateState line, giving e.g.
        // "AUDOWNLOAD_RUNNING,AUDOWNLOAD_FINISHED".
        result["STATES"] = string.Join(",", lines.Where(l => l.StartsWith("UpdateState")).Select(l => l.Split(' ')[2]));
        return result;
    }

    private string Payload(Dictionary<string, string> result)
    {
        // Reads hello.txt from the directory that AuDownload reported as
        // DOWNLOADFINALUPDATEDIRECTORY.
        return File.ReadAllText(Path.Combine(result["DOWNLOADFINALUPDATEDIRECTORY"], "hello.txt"));
    }

    [Fact]
    public void Init_loads_the_diff_plugin_named_by_the_plugins_file()
    {
        // the test process is dotnet itself, with no dotnet.plugins.xml beside it
        Assert.False(new AuDownload().Init());

        // No server is running and MAXTRIES is 0, so the trace proves that the apphost's Init and
        // Uninit reached the diff plug-in.
        Dictionary<string, string> r = Run("MAXTRIES=0");
        Assert.Equal("0", r["EXITCODE"]);
        Assert.Contains("AuDiff::Init()", trace);
        Assert.Contains("AuDiff::Uninit()", trace);
    }

    [Fact]
    public void Full_update_unzips_the_payload()
    {
        Serve();
        Publish(1);
        Dictionary<string, string> r = Run();
        Assert.Equal("SUCCESS", r["DOWNLOADFINALSTATE"]);
        Assert.Equal("version 1", Payload(r));
        Assert.Equal(new FileInfo(Path.Combine(root, "app_current_version.zip")).Length.ToString(), r["AUDOWNLOADSIZE"]);
        Assert.Equal("False", r["AUUPDATEDDIFF"]);
        Assert.Equal("AUDOWNLOAD_RUNNING,AUDOWNLOAD_FINISHED", r["STATES"]);
    }

    [Fact]
    public void Current_version_is_an_exact_match_and_a_newer_one_within_the_threshold_too()
    {
        Serve();
        Publish(3);
        // The first Run installs version 3; the second finds the same version on the server.
        Run();
        Assert.Equal("EXACTVERSIONMATCH", Run()["DOWNLOADFINALSTATE"]);

        // the first server breaks off the version file: the next one's match clears its error
        server.Stop();
        // Serve builds a fresh UpdateServer on the same port, which cuts its first whole answer
        // after 10 bytes; MAXTRIES=2 leaves room for a second try.
        Serve(dropafter: 10);
        Dictionary<string, string> r = Run("MAXTRIES=2");
        Assert.Contains("ended prematurely", trace);
        Assert.Equal("EXACTVERSIONMATCH", r["DOWNLOADFINALSTATE"]);
        Assert.Equal("", r["DOWNLOADFINALSTATEERROR"]);

        // With HTTPRESUMETIMESTAMPTHRESHOLD at 60, the freshly written version 2 still counts as a
        // match. At 0 it is installed, even though 2 is lower than the installed 3.
        Publish(2);
        Assert.Equal("EXACTVERSIONMATCH", Run()["DOWNLOADFINALSTATE"]);
        r = Run("HTTPRESUMETIMESTAMPTHRESHOLD=0");
        Assert.Equal("SUCCESS", r["DOWNLOADFINALSTATE"]);
        Assert.Equal("version 2", Payload(r));
    }

    [Fact]
    public void Differential_update_applies_the_patch_and_falls_back_to_a_full_update()
    {
        Serve();
        byte[] v1 = Publish(1);
        Run();
        // Publish runs first as an argument, so version 2 is on the server before the patch from
        // v1 is made.
        Diff(v1, Publish(2), "app_rev1to2.bin");
        Dictionary<string, string> r = Run();
        Assert.Equal("SUCCESS", r["DOWNLOADFINALSTATE"]);
        Assert.Equal("True", r["AUUPDATEDDIFF"]);
        Assert.Equal("version 2", Payload(r));
        // After the patch is applied, the patch file is not left in the engine directory.
        Assert.False(File.Exists(Path.Combine(engine, "app_rev1to2.bin")));

        // a patch that can't be applied: MAXDIFFRRETRIES tries, then a full update
        Publish(3);
        File.WriteAllText(Path.Combine(root, "app_rev2to3.bin"), "not a patch");
        r = Run("MAXDIFFRRETRIES=2");
        // Split yields one more part than there are occurrences, so 3 parts mean two attempts to
        // apply.
        Assert.Equal(2, trace.Split("Got patch, apply!").Length - 1);
        Assert.Equal("SUCCESS", r["DOWNLOADFINALSTATE"]);
        Assert.Equal("False", r["AUUPDATEDDIFF"]);
        Assert.Equal("version 3", Payload(r));

        // older than the oldest patch: a full update
        byte[] v5 = Publish(5, oldestpatch: 4);
        r = Run();
        Assert.Equal("False", r["AUUPDATEDDIFF"]);
        Assert.Equal("version 5", Payload(r));

        // a patched archive that fails its MD5 leaves the local version as it was
        Diff(v5, Publish(6, md5: "AAAAAAAAAAAAAAAAAAAAAA=="), "app_rev5to6.bin");
        r = Run("MAXTRIES=2");
        Assert.Equal("FAILED_BACKOFF", r["DOWNLOADFINALSTATE"]);
        Assert.Contains("version=5", File.ReadAllText(Path.Combine(engine, "app_current_revision.txt")));
    }

    [Fact]
    public void Incremental_update_applies_one_patch_a_version()
    {
        Serve();
        byte[] v1 = Publish(1);
        Run();
        byte[] v2 = Publish(2);
        // The names follow AuHost's template app_patch{0}.bin for versions 2 and 3, which AuDiff's
        // stub applies in order from OLDVERSION+1 to NEWVERSION.
        Diff(v1, v2, "app_patch2.bin");
        Diff(v2, Publish(3), "app_patch3.bin");
        Dictionary<string, string> r = Run("INCREMENTALDIFFERENTIALUPDATES=true");
        Assert.Equal("SUCCESS", r["DOWNLOADFINALSTATE"]);
        Assert.Equal("True", r["AUUPDATEDDIFF"]);
        Assert.Equal("version 3", Payload(r));
    }

    [Fact]
    public void Check_only_keeps_the_version_it_saw()
    {
        Serve();
        Publish(1);
        // A check-only run keeps the revision it saw in this file.
        string check = Path.Combine(engine, "app_current_revision.txt.checked");
        Assert.Equal("NOUPDATEREQUIRED", Run("CHECKUPDATES=true")["DOWNLOADFINALSTATE"]);
        Assert.Contains("version=1", File.ReadAllText(check));
        // With the server version unchanged, a second check reports a match.
        Assert.Equal("EXACTVERSIONMATCH", Run("CHECKUPDATES=true")["DOWNLOADFINALSTATE"]);

        Publish(2);
        Assert.Equal("NOUPDATEREQUIRED", Run("CHECKUPDATES=true")["DOWNLOADFINALSTATE"]);
        Assert.Contains("version=2", File.ReadAllText(check));
        // No unzipped payload appears, so a check alone installs nothing.
        Assert.False(Directory.Exists(Path.Combine(engine, "app.zip.unzipped")));
    }

    [Fact]
    public void Resumed_download_goes_on_after_a_broken_transfer()
    {
        // The server cuts the first answer without a Range header after 100 bytes. With resume on,
        // the retry asks for "bytes=100-" and gets a 206 carrying "Content-Range: bytes
        // 100-<last>/<length>".
        Serve(dropafter: 100);
        Publish(1);
        Dictionary<string, string> r = Run("USEHTTPRESUMEDIFFUPDATE=true");
        Assert.Contains("Content-Range: bytes 100-", trace);
        Assert.Equal("SUCCESS", r["DOWNLOADFINALSTATE"]);
        Assert.Equal("version 1", Payload(r));
        // The reported size is the whole archive, not just the resumed part.
        Assert.Equal(new FileInfo(Path.Combine(root, "app_current_version.zip")).Length.ToString(), r["AUDOWNLOADSIZE"]);
    }

    [Fact]
    public void Transfer_failures_are_reported_after_every_server_was_tried()
    {
        // Nothing listens on the port yet, so each of the two tries is refused and traced once.
        Dictionary<string, string> r = Run("MAXTRIES=2");
        Assert.Equal("FAILED_CONNECT", r["DOWNLOADFINALSTATE"]);
        Assert.Contains("Connection refused", r["DOWNLOADFINALSTATEERROR"]);
        Assert.Equal(2, trace.Split("update server: ").Length - 1);
        Assert.Equal("AUDOWNLOAD_RUNNING,AUDOWNLOAD_FINISHED", r["STATES"]);

        Serve();
        // The server is up but nothing is published, so the first request gets 404.
        r = Run();
        Assert.Equal("FAILED_PROTOCOL_ERROR", r["DOWNLOADFINALSTATE"]);
        Assert.Equal("Server response: 404 Not Found", r["DOWNLOADFINALSTATEERROR"]);

        // a text file where the full update archive is expected
        File.WriteAllText(Path.Combine(root, "notes.txt"), "text");
        // The trailing "?" turns whatever is appended to REMOTEPATH into a query, which the server
        // ignores, so it serves notes.txt as text/plain.
        r = Run("REMOTEPATH=/updates/notes.txt?");
        Assert.Equal("FAILED_CONTENTTYPE", r["DOWNLOADFINALSTATE"]);
        Assert.Equal("Status: 200 ContentType: text/plain", r["DOWNLOADFINALSTATEERROR"]);
    }

    [Fact]
    public void Content_failures_end_without_success()
    {
        Serve();
        // A mismatching MD5 ends in FAILED_BACKOFF, with no revision saved locally.
        Publish(1, md5: "AAAAAAAAAAAAAAAAAAAAAA==");
        Dictionary<string, string> r = Run();
        Assert.Equal("FAILED_BACKOFF", r["DOWNLOADFINALSTATE"]);
        Assert.Contains("error: MD5 hash", trace);
        Assert.False(File.Exists(Path.Combine(engine, "app_current_revision.txt")));

        // A non-zip file under the archive's name fails at unzipping.
        File.WriteAllText(Path.Combine(root, "app_current_version.zip"), "not a zip");
        Assert.Equal("FAILED_UNZIP", Run()["DOWNLOADFINALSTATE"]);

        // An entry whose name leads out of the target directory is refused before anything is
        // written.
        Publish(1, entry: "../evil.txt");
        r = Run();
        Assert.Equal("FAILED_UNZIP", r["DOWNLOADFINALSTATE"]);
        Assert.Equal("Invalid zip entry: ../evil.txt", r["DOWNLOADFINALSTATEERROR"]);
        Assert.False(File.Exists(Path.Combine(engine, "evil.txt")));
        Assert.False(File.Exists(Path.Combine(engine, "app_current_revision.txt")));
    }

    [Fact]
    public void Proxy_credentials_are_sent_when_enabled()
    {
        // The proxy demands Basic credentials; without PROXYAUTHENABLED the CONNECT gets 407.
        Serve(proxyauth: "proxyuser:secret");
        Publish(1);
        Dictionary<string, string> r = Run();
        // the proxy refuses the tunnel
        Assert.Equal("FAILED_CONNECT", r["DOWNLOADFINALSTATE"]);
        Assert.Contains("failed with status code '407'", r["DOWNLOADFINALSTATEERROR"]);

        // The same credentials as arguments let the tunnel open.
        r = Run("PROXYAUTHENABLED=true", "PROXYUSER=proxyuser", "PROXYPW=secret");
        Assert.Equal("SUCCESS", r["DOWNLOADFINALSTATE"]);
    }
}
