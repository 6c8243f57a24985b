// AuHost: does the update core's part for the AuDownload plug-in, and no more: Init, DoWork on a
// Hashtable of settings (typed defaults, each overridable by a KEY=VALUE argument), the results
// printed as KEY=VALUE lines, Uninit. Trace goes to stderr.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using LANDETRO.Common.AutoUpdate;
using LANDETRO.Common.AutoUpdate.Base;

/// <summary>
/// Serves both as the program and as the IAUCoreContext passed to DoWork.
/// </summary>
public class AuHost : IAUCoreContext
{
    /// <summary>
    /// Prints each state report on stdout as "UpdateState &lt;engineid&gt; &lt;state&gt;"; data is
    /// not printed.
    /// </summary>
    public void UpdateState(string engineid, UPDATESTATE state, object data)
    {
        Console.WriteLine("UpdateState " + engineid + " " + state);
    }

    public static int Main(string[] args)
    {
        // ConsoleTraceListener(true) writes to standard error, so stdout carries only the
        // UpdateState lines and the KEY=VALUE results that a caller parses.
        Trace.Listeners.Add(new ConsoleTraceListener(true));

        Hashtable parm = new Hashtable();
        parm["ENGINEID"] = "engine";
        parm["WORKINGDIRECTORYBASE"] = Path.GetFullPath("work");
        parm["BASENAME"] = "app";
        parm["REMOTEPATH"] = "/updates";
        parm["INCREMENTALUPDATESPATCHTEMPLATE"] = "app_patch{0}.bin";
        parm["PROXYESERVER"] = "localhost";
        foreach (string key in new string[] { "USER", "PASSWORD", "PROXYUSER", "PROXYPW", "LICENSEKEY", "ADMINISTRATOREMAIL", "PRODCODE", "PRODCODEEXACT", "PRODVER", "BUILD", "INSTALLID" })
        {
            parm[key] = "";
        }
        foreach (string key in new string[] { "CHECKUPDATES", "PROXYAUTHENABLED", "INCREMENTALDIFFERENTIALUPDATES", "USEHTTPRESUMEDIFFUPDATE" })
        {
            parm[key] = false;
        }
        parm["PROXYENABLED"] = true;
        parm["DIFFERENTIALUPDATE"] = true;
        parm["PROXYPORT"] = 8080;
        parm["MAXTRIES"] = 3;
        parm["MINRANDOMDELAY"] = 0;
        parm["MAXRANDOMDELAY"] = 0;
        parm["HTTPRESUMETIMESTAMPTHRESHOLD"] = 60;
        parm["MAXDIFFRRETRIES"] = 2;
        // AUDOWNLOADSIZE is a long, so an override is converted to Int64, and DoWork's result is
        // read back from this same key.
        parm["AUDOWNLOADSIZE"] = 0L;

        foreach (string arg in args)
        {
            // Each argument splits at its first '='. The value is converted to the type of the
            // value already under that key, so "MAXTRIES=2" gives int 2 and "CHECKUPDATES=true"
            // gives bool true. A key with no value yet stays a string through the "" fallback.
            // Later arguments overwrite earlier ones.
            string key = arg.Substring(0, arg.IndexOf('='));
            parm[key] = Convert.ChangeType(arg.Substring(key.Length + 1), (parm[key] ?? "").GetType());
        }

        AuDownload audownload = new AuDownload();
        // When Init returns false, the program exits with code 1 before DoWork, so no result lines
        // are printed.
        if (!audownload.Init())
        {
            Console.WriteLine("Init failed: no diff plug-in loaded");
            return 1;
        }
        // DoWork writes its results into the same Hashtable, which is why the keys below are read
        // back from parm.
        audownload.DoWork(parm, new AuHost());
        foreach (string key in new string[] { "DOWNLOADFINALSTATE", "DOWNLOADFINALSTATEERROR", "DOWNLOADFINALUPDATEDIRECTORY", "AUDOWNLOADSIZE", "AUUPDATEDDIFF" })
        {
            // A key that DoWork did not set prints with nothing after '=': the Hashtable gives
            // null, and concatenation treats null as empty.
            Console.WriteLine(key + "=" + parm[key]);
        }
        audownload.Uninit();
        // Returns 0 whatever the outcome; success or failure shows only in the printed
        // DOWNLOADFINALSTATE.
        return 0;
    }
}
