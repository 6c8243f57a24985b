/*
 * Downloads update files for one engine from a randomly chosen update server and leaves the
 * outcome in the shared parm table. DoWork retries across servers. For each server, download
 * compares a local version file with the remote one and takes one of four paths: report that
 * nothing changed, fetch and apply patches through a separately loaded diff plugin, download and
 * unpack a full archive, or in check-only mode just refresh a ".checked" copy of the version file.
 * Each request goes through DownloadFilePost as a form POST, which may continue a partial transfer
 * with HTTP range requests. All per-run state lives in a CONTEXT passed by ref. Init must succeed
 * before DoWork can apply patches.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using LANDETRO.Common.AutoUpdate.Base;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;

namespace LANDETRO.Common.AutoUpdate
{
    /// <summary>
    /// Plugin that performs the download step. Init loads the diff plugin, DoWork runs one update
    /// attempt and Uninit releases the diff plugin. Results go back to the caller only through keys
    /// written into the parm Hashtable, such as DOWNLOADFINALSTATE, DOWNLOADFINALSTATEERROR and
    /// DOWNLOADFINALUPDATEDIRECTORY.
    /// </summary>
    public class AuDownload : IAUPlugin
    {
        /// <summary>
        /// Category passed to Trace.WriteLine so that this plugin's trace output can be filtered.
        /// </summary>
        private const string CATEGORY = "autoupdate";
        /// <summary>
        /// Diff plugin created in Init from the plugins XML config. _download_patch hands patch
        /// application to it. It stays null until Init succeeds and is set back to null by Uninit.
        /// </summary>
        private IAUPlugin m_AuDiff;

        /// <summary>
        /// Win32 INI reader used by read_version_info. It copies the value into the buffer and
        /// returns the number of characters copied, not counting the terminating null, so 0 means
        /// the key was empty or missing.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetPrivateProfileString(string lpAppName,
           string lpKeyName, string lpDefault, StringBuilder lpReturnedString,
           uint nSize, string lpFileName);


        /// <summary>
        /// Win32 INI integer reader. It returns the key's value, or nDefault when the key is
        /// missing.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint GetPrivateProfileInt(string lpAppName,
           string lpKeyName, int nDefault, string lpFileName);


        /// <summary>
        /// Does no setup of its own; the diff plugin is loaded in Init and per-run state is built
        /// in DoWork.
        /// </summary>
        public AuDownload()
        {

        }


        /// <summary>
        /// Draws a server number at random from the numbers still in context.serverlist and removes
        /// it, so each retry in DoWork contacts a different server. With an empty list the indexer
        /// throws ArgumentOutOfRangeException. That happens if MAXTRIES exceeds the list size, and
        /// DoWork's catch ends the run.
        /// </summary>
        private string GetUpdateServer(ref CONTEXT context)
        {
            int random_number;
            Int32 number;

            // Random.Next(n) returns 0 through n-1, which is a valid index into the remaining
            // list.
            random_number = context.random.Next(context.serverlist.Count);
            // The ArrayList holds boxed ints, so the value is unboxed back to Int32.
            number = (Int32)context.serverlist[random_number];
            context.serverlist.RemoveAt(random_number);
            // The D3 format zero-pads to three digits: 7 becomes "007" and 52 becomes "052".
            return "https://update" + number.ToString("D3") + ".vendor.example";
        }

        /// <summary>
        /// Runs one download job. It reports the running state, copies settings into a fresh
        /// CONTEXT, then tries up to MAXTRIES servers with a random pause between failed attempts.
        /// AUDOWNLOAD_FINISHED is reported both on success and after every attempt has failed, so
        /// callers must read DOWNLOADFINALSTATE to learn the result.
        /// </summary>
        public void DoWork(Hashtable parm, IAUCoreContext aucore)
        {
            CONTEXT c = new CONTEXT();

            Trace.WriteLine("AuDownload::DoWork()", CATEGORY);

            // allDone is signalled by WriteCallback once the POST body is written. stopevent is
            // polled between read chunks to abort a transfer. Both are closed in the finally block
            // below.
            c.allDone = new ManualResetEvent(false);
            c.stopevent = new ManualResetEvent(false);
            c.accepted_content_type = new System.Collections.ArrayList();
            c.parm = parm;
            c.aucore = aucore;
            c.random = new Random();

            // initialize context
            c.serverlist = new ArrayList();
            // Server numbers 1 through 52 are the candidates. Each attempt removes one, so one run
            // can make at most 52 attempts.
            for (int i = 1; i <= 52; i++)
            {
                c.serverlist.Add(i);
            }

            try
            {
                // Reported before the context is built, so the core sees the running state even
                // when init_context fails.
                aucore.UpdateState((string)parm["ENGINEID"], UPDATESTATE.AUDOWNLOAD_RUNNING, null);

                // On a bad or missing setting the method returns without reporting
                // AUDOWNLOAD_FINISHED and without writing DOWNLOADFINALSTATE.
                if (!init_context(parm, ref c))
                {
                    return;
                }

                // Default result. It stays only if no later step writes its own state. A failed
                // request overwrites it with FAILED_CONNECT, FAILED_PROTOCOL_ERROR and so on, so
                // after the loop the value describes the last failure.
                parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.FAILED_BACKOFF;

                // Each (int) cast from the Hashtable throws if the key is missing or holds another
                // type. The outer catch handles that.
                int retries = (int)parm["MAXTRIES"];

                Trace.WriteLine("MAXTRIES: " + retries, CATEGORY);

                // With MAXTRIES of 0 no request is made, and the run finishes with FAILED_BACKOFF.
                for (int i = 0; i < retries; i++)
                {
                    c.current_server = GetUpdateServer(ref c);

                    if (download(ref c))
                    {
                        aucore.UpdateState((string)parm["ENGINEID"], UPDATESTATE.AUDOWNLOAD_FINISHED, null);

                        return;
                    }
                    else
                    {
                        // No pause after the last attempt, because no further attempt follows.
                        if (i != (retries - 1))
                        {

                            // The upper bound of Random.Next is exclusive: MINRANDOMDELAY 10 and
                            // MAXRANDOMDELAY 60 give 10 to 59 seconds. It throws if the minimum
                            // exceeds the maximum.
                            int random_delay = c.random.Next((int)parm["MINRANDOMDELAY"], (int)parm["MAXRANDOMDELAY"]);

                            Trace.WriteLine("Waiting " + random_delay + " seconds", CATEGORY);

                            // Blocks the calling thread for the whole delay, converted from
                            // seconds to milliseconds.
                            System.Threading.Thread.Sleep(random_delay * 1000);
                        }
                    }

                }

                // Reached only after all attempts have failed. It reports the same state as
                // success, and DOWNLOADFINALSTATE holds the failure.
                aucore.UpdateState((string)parm["ENGINEID"], UPDATESTATE.AUDOWNLOAD_FINISHED, null);
            }

            catch (Exception exc)
            {
                // Exceptions end the run silently apart from this trace; AUDOWNLOAD_FINISHED is
                // not reported on this path.
                Trace.WriteLine("error: AuDownload::DoWork() " + exc.ToString(), CATEGORY);
            }
            finally
            {
                 // close 'events'.
                c.allDone.Close();
                // Runs on every exit path, including the early return after init_context.
                c.stopevent.Close();
            }
        }

        /// <summary>
        /// Derives every local and remote path for the current server, then picks the check-only or
        /// the update branch. It returns false only when a step failed in a way that another server
        /// might fix, such as a failed version-file request, so DoWork moves on. A true result can
        /// still mean "nothing changed".
        /// </summary>
        bool download(ref CONTEXT context)
        {
            Trace.WriteLine("AuDownload::download()", CATEGORY);

            // Example: base "C:\au", engine "e1" and basename "eng" give
            // "C:\au\e1\eng_current_revision.txt" as the local version file, with ".tmp" and
            // ".checked" variants next to it.
            context.engine_directory = Path.Combine(context.workingdirectorybase, context.engineid);
            context.version_file_name = context.basename + "_current_revision.txt";
            context.full_file_name = context.basename + "_current_version.zip";
            context.full_file_name_inner = context.basename + ".zip";
            context.local_version_file = context.engine_directory + Path.DirectorySeparatorChar + context.version_file_name;
            context.local_version_file_tmp = context.local_version_file + ".tmp";
            context.local_version_file_checked = context.local_version_file + ".checked";
            // remote_version_file and remote_full_file are server-side paths sent in the POST
            // "path" field, not URLs. Every request goes to the same license endpoint.
            context.remote_baseurl = context.current_server + context.remotepath;
            context.remote_version_file = context.remotepath + "/" + context.version_file_name;
            context.remote_full_file = context.remotepath + "/" + context.full_file_name;
            context.local_full_file_tmp = context.engine_directory + Path.DirectorySeparatorChar + context.full_file_name;

            Trace.WriteLine("update server: " + context.current_server, CATEGORY);
            Trace.WriteLine("engine_directory: " + context.engine_directory, CATEGORY);
            Trace.WriteLine("version_file_name: " + context.version_file_name, CATEGORY);
            Trace.WriteLine("full_file_name: " + context.full_file_name, CATEGORY);
            Trace.WriteLine("full_file_name_inner: " + context.full_file_name_inner, CATEGORY);
            Trace.WriteLine("local_version_file: " + context.local_version_file, CATEGORY);
            Trace.WriteLine("local_version_file_tmp: " + context.local_version_file_tmp, CATEGORY);
            Trace.WriteLine("local_version_file_checked: " + context.local_version_file_checked, CATEGORY);
            Trace.WriteLine("remote_baseurl: " + context.remote_baseurl, CATEGORY);
            Trace.WriteLine("remote_version_file: " + context.remote_version_file, CATEGORY);
            Trace.WriteLine("remote_full_file: " + context.remote_full_file, CATEGORY);
            Trace.WriteLine("local_full_file_tmp: " + context.local_full_file_tmp, CATEGORY);

            // does engine subdirectory exist?
            if (Directory.Exists(context.engine_directory) == false)
            {
                Trace.WriteLine("Directory '" + context.engine_directory + "' does not exist, creating...", CATEGORY);
                // Created up front because every later step writes into this directory.
                Directory.CreateDirectory(context.engine_directory);
            }

            // Check-only mode compares versions against the ".checked" copy and never downloads
            // patches or archives.
            if (context.checkupdates) // product perform only updatecheck
            {
                // Tempory solution until complete restructuring in core engine.
				// local version file is named '_current_revision.txt.checked'

                if (File.Exists(context.local_version_file_checked) == false)
                {
                    // not written yet
                    context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.NOUPDATEREQUIRED;
                    // No ".checked" file yet: the remote version file is fetched and stored as the
                    // baseline, and the result is NOUPDATEREQUIRED.
                    context.parm["DOWNLOADFINALSTATEERROR"] = "";

                    if (download_version(ref context) == false)
                    {
                        Trace.WriteLine("AuDownload::download_version()", CATEGORY);
                        return false;
                    }
                    // File.Move throws if the target exists, but the branch above has just shown
                    // that the ".checked" file is absent.
                    File.Move(context.local_version_file_tmp, context.local_version_file_checked);
                    return true;
                }


                // A missing key reads as 0, because GetPrivateProfileInt returns its default.
                read_version_info(context.local_version_file_checked, ref context.local_version);

                if (download_version(ref context) == false)
                {
                    Trace.WriteLine("AuDownload::download_version()", CATEGORY);
                    return false;
                }

                read_version_info(context.local_version_file_tmp, ref context.remote_version);

                // Same version number gives EXACTVERSIONMATCH. Otherwise the newer remote version
                // file replaces the ".checked" copy and NOUPDATEREQUIRED is still reported.
                if (context.local_version.version == context.remote_version.version)
                {
                    context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.EXACTVERSIONMATCH;
                    context.parm["DOWNLOADFINALSTATEERROR"] = "";
                    return true;
                }

                context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.NOUPDATEREQUIRED;
                context.parm["DOWNLOADFINALSTATEERROR"] = "";

                // Deleted first because File.Move does not overwrite an existing file.
                File.Delete(context.local_version_file_checked);
                File.Move(context.local_version_file_tmp, context.local_version_file_checked);

                return true;
            }
            else
            {
                // Without a local version file there is no base to patch from, so the full archive
                // is downloaded.
                if (File.Exists(context.local_version_file) == false)
                {
                    Trace.WriteLine("warning: Local version file does not exists, downloading full version", CATEGORY);
                    return download_full_update(ref context);
                }


                // The local version file is renamed or copied here only after a successful patch
                // or full update, so it describes what is installed.
                read_version_info(context.local_version_file, ref context.local_version);

                // Also sets context.remoteurl, which the later patch download reuses.
                if (download_version(ref context) == false)
                {
                    Trace.WriteLine("error: failed to download version file", CATEGORY);
                    return false;
                }

                // The remote file stays at local_version_file_tmp and is promoted only after a
                // successful patch.
                read_version_info(context.local_version_file_tmp, ref context.remote_version);

                /*
				 *  STATE NO UPDATE REQUIRED
				 */
                if (context.local_version.version == context.remote_version.version)
                {
                    Trace.WriteLine("local and remote versions are identical", CATEGORY);
                    context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.EXACTVERSIONMATCH;
                    context.parm["DOWNLOADFINALSTATEERROR"] = "";
                    return true;
                }

                /*
				 *  STATE LOCAL FILE NEWER THAN SERVER
				 */
                if (context.local_version.version > context.remote_version.version)
                {
                    // Local newer than remote. A difference above HTTPRESUMETIMESTAMPTHRESHOLD
                    // forces a full download; a smaller one is treated as a match. With threshold
                    // 10 and remote 100, local 120 gives 20 > 10 and a full update, while local
                    // 105 gives 5 and EXACTVERSIONMATCH.
                    int HTTPRESUMETIMESTAMPTHRESHOLD = (int)context.parm["HTTPRESUMETIMESTAMPTHRESHOLD"];

                    if ((context.local_version.version - context.remote_version.version) > HTTPRESUMETIMESTAMPTHRESHOLD)
                    {
                        Trace.WriteLine("warning: Local version newer than remote version, downloading full version", CATEGORY);
                        return download_full_update(ref context);
                    }
                    context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.EXACTVERSIONMATCH;
                    context.parm["DOWNLOADFINALSTATEERROR"] = "";
                    return true;
                }

                /*
                 *  STATE FULL PATCH NON EXISTING, NO PATCH AVAILABLE
                 */
                if (context.local_version.version < context.remote_version.oldestpatch)
                {
                    // The server keeps patches only from oldestpatch upward. With oldestpatch 90,
                    // local 85 cannot be patched, so the full archive is fetched.
                    Trace.WriteLine("warning: Patch file not availeable on update server, downloading full update", CATEGORY);
                    return download_full_update(ref context);
                }

                // The version range being patched, stored for the caller.
                context.parm["AUDIFFFROMVERSION"] = context.local_version.version;
                context.parm["AUDIFFTOVERSION"] = context.remote_version.version;

                // Up to MAXDIFFRRETRIES patch attempts on the same server, with the same random
                // pause as DoWork. After the last failure it falls back to a full download.
                int maxretries = (int)context.parm["MAXDIFFRRETRIES"];
                bool success = false;

                for (int i = 0; (i < maxretries) && (success == false); i++)
                {
                    success = _download_patch(ref context);
                    if (success == true)
                    {
                        return true;
                    }

                    // No pause after the final patch attempt, because the full download starts
                    // immediately.
                    if (i != (maxretries - 1))
                    {

                        int random_delay = context.random.Next((int)context.parm["MINRANDOMDELAY"], (int)context.parm["MAXRANDOMDELAY"]);
                        Trace.WriteLine("Waiting " + random_delay + " seconds", CATEGORY);
                        System.Threading.Thread.Sleep(random_delay * 1000);
                    }
                }

                Trace.WriteLine("error: Failed to apply patch, downloading full update", CATEGORY);
                // Reached when every patch attempt failed, or when MAXDIFFRRETRIES is 0.
                return download_full_update(ref context);
            }
        }

        /// <summary>
        /// Downloads the patch file or files, passes their location and the version range to the
        /// diff plugin through parm, runs it synchronously, and deletes the patches. If the plugin
        /// reports that it rewrote the archive, the result's MD5 is checked and the archive is
        /// unpacked. Only then is the remote version file promoted to the local and ".checked"
        /// version files.
        /// </summary>
        bool _download_patch(ref CONTEXT context)
        {
            if (download_patch(ref context) == true)
            {
                Trace.WriteLine("Got patch, apply!", CATEGORY);

                // Example: "C:\au\e1\eng.zip" is the archive kept between runs, the plugin writes
                // "eng.zip.tmp", and "eng.zip.unzipped" is the unpacked folder also used by
                // download_full_update.
                string target_full_file = context.engine_directory + Path.DirectorySeparatorChar + context.full_file_name_inner;
                string target_full_file_tmp = target_full_file + ".tmp";
                string unzip_target_dir = target_full_file + ".unzipped";

                Trace.WriteLine("target_full_file: " + target_full_file, CATEGORY);
                Trace.WriteLine("target_full_file_tmp: " + target_full_file_tmp, CATEGORY);
                Trace.WriteLine("unzip_target_dir: " + unzip_target_dir, CATEGORY);

                // Values the diff plugin receives through the shared parm table. In incremental
                // mode local_full_patch_path holds only the last patch downloaded by the loop.
                context.parm["PATCH"] = context.local_full_patch_path;
                context.parm["NEWFILE"] = target_full_file_tmp;
                context.parm["OLDFILE"] = target_full_file;
                context.parm["DIFFMETHOD"] = context.remote_version.diffmethod;
                context.parm["OLDVERSION"] = context.local_version.version;
                context.parm["NEWVERSION"] = context.remote_version.version;
                context.parm["ENGINEID"] = context.engineid;
                context.parm["OLDFOLDER"] = unzip_target_dir;

                // Needs Init to have succeeded. If m_AuDiff is null this throws, and DoWork's
                // catch ends the run.
                m_AuDiff.DoWork(context.parm, context.aucore);

                // Patches are deleted whether or not applying them worked; a retry downloads them
                // again.
                delete_local_patches(ref context);

                // A missing DIFFFINALSTATE counts as failure, just like any value other than
                // SUCCESS.
                if ((context.parm.Contains("DIFFFINALSTATE") == false) || ((DIFFFINALSTATE)context.parm["DIFFFINALSTATE"] != DIFFFINALSTATE.SUCCESS))
                {
                    Trace.WriteLine("error: Failed to apply patch", CATEGORY);
                    return false;
                }

                bool success = true;

                // Only when the plugin rewrote the archive is the new file checked against the MD5
                // from the remote version file and unpacked. Otherwise no check or unpack happens
                // here, and the unzip folder is reported as it stands.
                if (context.parm.Contains("DIFFAPPLIEDONARCHIVE") && ((bool)context.parm["DIFFAPPLIEDONARCHIVE"] == true))
                {
                    if (verify_md5(context.remote_version.md5, target_full_file_tmp) == false)
                    {
                        Trace.WriteLine("error: MD5 hash", CATEGORY);
                        return false;
                    }
                    // Delete before Move because File.Move does not overwrite an existing file.
                    File.Delete(target_full_file);
                    File.Move(target_full_file_tmp, target_full_file);

                    context.unzip_source_file = target_full_file;
                    context.unzip_target_dir = unzip_target_dir;

                    success = UnZip(ref context);
                }

                if (success == true)
                {
                    // The version files change only after success, so after a failure the next run
                    // still patches from the old version.
                    File.Delete(context.local_version_file);
                    File.Move(context.local_version_file_tmp, context.local_version_file);

                    File.Delete(context.local_version_file_checked);
                    // Keeps the ".checked" copy equal to the installed version, so check-only mode
                    // compares against it.
                    File.Copy(context.local_version_file, context.local_version_file_checked);

                    context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.SUCCESS;
                    context.parm["DOWNLOADFINALUPDATEDIRECTORY"] = unzip_target_dir;
                    context.parm["DOWNLOADFINALSTATEERROR"] = "";
                }

                return success;
            }
            else
            {
                Trace.WriteLine("error: Failed to download patch file", CATEGORY);
            }

            return false;
        }


        /// <summary>
        /// Deletes every path recorded for this attempt, including one whose download failed
        /// part-way. File.Delete does not throw when a file does not exist.
        /// </summary>
        static private void delete_local_patches(ref CONTEXT context)
        {
            foreach (string p in context.local_patches)
            {
                File.Delete(p);
            }
        }




        /// <summary>
        /// Picks one patch per version step, or one patch covering the whole range, according to
        /// INCREMENTALDIFFERENTIALUPDATES.
        /// </summary>
        bool download_patch(ref CONTEXT context)
        {
            if ( context.incrementaldifferentialupdates )
            {
                return download_patch_incremental(ref context);
            }
            else
            {
                return download_patch_nonincremental(ref context);
            }
        }

        /// <summary>
        /// One patch covers the whole range: basename "eng" from 100 to 105 gives
        /// "eng_rev100to105.bin" in the engine directory.
        /// </summary>
        bool download_patch_nonincremental(ref CONTEXT context)
        {
            Trace.WriteLine("AuDownload::download_patch_nonincremental()", CATEGORY);

            context.parm["AUUPDATEDDIFF"] = true;

            context.patch_file_name = context.basename + "_rev" + context.local_version.version + "to" + context.remote_version.version + ".bin";
            context.local_full_patch_path = context.engine_directory + Path.DirectorySeparatorChar + context.patch_file_name;
            context.local_patches = new System.Collections.Generic.List<string>();
            context.local_patches.Add(context.local_full_patch_path);
            return download_patch_file(ref context);
        }

        /// <summary>
        /// Downloads one patch per version step, stopping at the first failure. Local 100 and
        /// remote 103 format the template with 101, 102 and 103, so a template of "eng_{0}.bin"
        /// gives eng_101.bin through eng_103.bin. Each path is recorded before its download so that
        /// partial files are cleaned up.
        /// </summary>
        bool download_patch_incremental(ref CONTEXT context)
        {
            bool success = true;

            Trace.WriteLine("AuDownload::download_patch_incremental()", CATEGORY);

            context.parm["AUUPDATEDDIFF"] = true;

            context.local_patches = new System.Collections.Generic.List<string>();

            // If the remote version is not above the local one the loop body never runs, and the
            // method returns true with no patches.
            for (uint i = context.local_version.version + 1; (i <= context.remote_version.version) && (success == true); i++)
            {
                context.patch_file_name = String.Format(context.incrementalupdatespatchtemplate, i);
                context.local_full_patch_path = context.engine_directory + Path.DirectorySeparatorChar + context.patch_file_name;
                context.local_patches.Add(context.local_full_patch_path);
                success = download_patch_file(ref context);
            }
            return success;
        }

        /// <summary>
        /// Requests the file named by context.patch_file_name and accepts only
        /// application/octet-stream. remoteurl is not set here, so it must already hold the
        /// endpoint set by download_version, which download always calls first.
        /// </summary>
        bool download_patch_file(ref CONTEXT context)
        {
            string remote_patch_path = context.remotepath + "/" + context.patch_file_name;

            Trace.WriteLine("patch_file_name: " + context.patch_file_name, CATEGORY);
            Trace.WriteLine("context.local_full_patch_path: " + context.local_full_patch_path, CATEGORY);
            Trace.WriteLine("remote_patch_path: " + remote_patch_path, CATEGORY);

            context.accepted_content_type.Clear();
            context.accepted_content_type.Add("application/octet-stream");
            context.postdata = "license=" + context.licensekey + "&path=" + remote_patch_path +
                    "&email=" + context.administratoremail + "&prodcode=" + context.prodcode +
                    "&prodver=" + context.prodver + "&build=" + context.build + "&InstallID=" + context.installID;

            // The hashData field is added only when the key helper returns a non-empty value.
            LANDETROKey.GFIKEYSTRUCT gfikeyinfo = new LANDETROKey.GFIKEYSTRUCT();
            gfikeyinfo.webMonVer = context.prodcodeexact;

            string hashdata = LANDETROKey.GetHashData(gfikeyinfo);
            if (hashdata != "")
                context.postdata += "&hashData=" + hashdata;


            context.localdownloadpath = context.local_full_patch_path;

            // The license key is masked before the POST data is traced.
            Trace.WriteLine("postdata: " + context.postdata.Replace("license=" + context.licensekey, "license=***"), CATEGORY);
            Trace.WriteLine("remoteurl: " + context.remoteurl, CATEGORY);
            Trace.WriteLine("localdownloadpath: " + context.localdownloadpath, CATEGORY);

            // Patch downloads may resume with range requests when USEHTTPRESUMEDIFFUPDATE is set.
            context.internal_use_http_resume = (bool)context.parm["USEHTTPRESUMEDIFFUPDATE"];

            // Passing true makes every received chunk count toward AUDOWNLOADSIZE.
            return   DownloadFilePost(ref context, true);
        }



        /// <summary>
        /// Downloads the outer package and unpacks it, then reads the version file found inside it.
        /// The inner archive's MD5 is checked against that file before the archive is copied into
        /// the engine directory and unpacked into its own ".unzipped" folder. The version file is
        /// copied last, so a failure at any step leaves the local version unchanged. The ".checked"
        /// copy is not touched here.
        /// </summary>
        bool download_full_update(ref CONTEXT context)
        {
            Trace.WriteLine("AuDownload::download_full_update()", CATEGORY);

            context.parm["AUUPDATEDDIFF"] = false;


            context.accepted_content_type.Clear();
            // Zip servers may label archives with either content type, and both are accepted.
            context.accepted_content_type.Add("application/zip");
            context.accepted_content_type.Add("application/x-zip-compressed");
            context.postdata = "license=" + context.licensekey + "&path=" + context.remote_full_file +
                    "&email=" + context.administratoremail + "&prodcode=" + context.prodcode +
                    "&prodver=" + context.prodver + "&build=" + context.build + "&InstallID=" + context.installID;

            LANDETROKey.GFIKEYSTRUCT gfikeyinfo = new LANDETROKey.GFIKEYSTRUCT();
            gfikeyinfo.webMonVer = context.prodcodeexact;

            string hashdata = LANDETROKey.GetHashData(gfikeyinfo);
            if (hashdata != "")
                context.postdata += "&hashData=" + hashdata;

            // Every request goes to this one endpoint on the chosen server; the "path" field in
            // the POST data selects the file.
            context.remoteurl = context.current_server + "/license/landetro.key";
            context.localdownloadpath = context.local_full_file_tmp;

            // First unpack: "C:\au\e1\eng_current_version.zip" goes into
            // "C:\au\e1\eng_current_version.zip.unzipped".
            context.unzip_source_file = context.localdownloadpath;
            context.unzip_target_dir = context.unzip_source_file + ".unzipped";

            Trace.WriteLine("postdata: " + context.postdata.Replace("license=" + context.licensekey, "license=***"), CATEGORY);
            Trace.WriteLine("remoteurl: " + context.remoteurl, CATEGORY);
            Trace.WriteLine("localdownloadpath: " + context.localdownloadpath, CATEGORY);
            Trace.WriteLine("unzip_source_file: " + context.unzip_source_file, CATEGORY);
            Trace.WriteLine("unzip_target_dir: " + context.unzip_target_dir, CATEGORY);


            context.internal_use_http_resume = (bool)context.parm["USEHTTPRESUMEDIFFUPDATE"];

            if (DownloadFilePost(ref context, true) == true)
            {
                if (UnZip(ref context) == true)
                {
                    VERSIONINFO new_version = new VERSIONINFO();
                    string version_file = context.unzip_target_dir + Path.DirectorySeparatorChar + context.version_file_name;
                    string target_full_file = context.engine_directory + Path.DirectorySeparatorChar + context.full_file_name_inner;
                    string downloaded_full_file = context.unzip_target_dir + Path.DirectorySeparatorChar + context.full_file_name_inner;

                    Trace.WriteLine("version_file: " + version_file, CATEGORY);
                    Trace.WriteLine("target_full_file: " + target_full_file, CATEGORY);
                    Trace.WriteLine("downloaded_full_file: " + downloaded_full_file, CATEGORY);


                    // The outer package must contain the version file; missing keys read as 0 and
                    // an empty MD5.
                    read_version_info(version_file, ref new_version);

                    // Compared against the MD5 stored in the package's own version file, not in
                    // the file from download_version.
                    if (verify_md5(new_version.md5, downloaded_full_file) == false)
                    {
                        Trace.WriteLine("error: MD5 hash", CATEGORY);
                        return false;
                    }

                    // Overwrites the archive kept from earlier runs, which patches later apply to.
                    File.Copy(downloaded_full_file, target_full_file, true);

                    context.unzip_source_file = target_full_file;
                    // Second unpack goes into "C:\au\e1\eng.zip.unzipped", the same folder the
                    // patch path reports, so callers always find the update in one place.
                    context.unzip_target_dir = context.unzip_source_file + ".unzipped";

                    if (UnZip(ref context) == true)
                    {
                        File.Copy(version_file, context.engine_directory + Path.DirectorySeparatorChar + context.version_file_name, true);
                        context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.SUCCESS;
                        context.parm["DOWNLOADFINALUPDATEDIRECTORY"] = context.unzip_target_dir;
                        context.parm["DOWNLOADFINALSTATEERROR"] = "";
                        return true;
                    }
                }
            }
            // On failure DOWNLOADFINALSTATE holds whatever the failing step wrote. An MD5 mismatch
            // writes nothing, so an earlier value remains.
            return false;
        }

        /// <summary>
        /// Hashes the whole file with MD5, encodes the hash as Base64 and compares it with the
        /// expected text, ignoring case. A null expected value compares as unequal, so the result
        /// is false. A missing file throws from the FileStream constructor.
        /// </summary>
        bool verify_md5(string MD5Base64, string file)
        {
            Trace.WriteLine("AuDownload::verify_md5(" + MD5Base64 + "," + file + ")", CATEGORY);

            MD5 md5 = new MD5CryptoServiceProvider();
            FileStream fs = new FileStream(file, FileMode.Open);

            byte[] md5result = md5.ComputeHash(fs);

            Trace.WriteLine("calculated MD5: " + Convert.ToBase64String(md5result), CATEGORY);

            fs.Close();

            return string.Compare(MD5Base64, Convert.ToBase64String(md5result), true) == 0 ? true : false;
        }

        /// <summary>
        /// Fetches the remote version file into local_version_file_tmp, accepting only text/plain,
        /// never resuming and not counting toward AUDOWNLOADSIZE. It also sets remoteurl for the
        /// patch request that may follow.
        /// </summary>
        bool download_version(ref CONTEXT context)
        {
            Trace.WriteLine("AuDownload::download_version()", CATEGORY);

            context.accepted_content_type.Clear();
            context.accepted_content_type.Add("text/plain");
            context.postdata = "license=" + context.licensekey + "&path=" + context.remote_version_file +
                    "&email=" + context.administratoremail + "&prodcode=" + context.prodcode +
                    "&prodver=" + context.prodver + "&build=" + context.build + "&InstallID=" + context.installID;

            LANDETROKey.GFIKEYSTRUCT gfikeyinfo = new LANDETROKey.GFIKEYSTRUCT();
            gfikeyinfo.webMonVer = context.prodcodeexact;

            string hashdata = LANDETROKey.GetHashData(gfikeyinfo);
            if (hashdata != "")
                context.postdata += "&hashData=" + hashdata;

            context.remoteurl = context.current_server + "/license/landetro.key";

            context.localdownloadpath = context.local_version_file_tmp;


            Trace.WriteLine("postdata: " + context.postdata.Replace("license=" + context.licensekey, "license=***"), CATEGORY);
            Trace.WriteLine("remoteurl: " + context.remoteurl, CATEGORY);
            Trace.WriteLine("localdownloadpath: " + context.localdownloadpath, CATEGORY);


            // Version files are always fetched in a single request, so a partial one is never
            // extended.
            context.internal_use_http_resume = false;

            return DownloadFilePost( ref context, false );
        }

        /// <summary>
        /// Reads the version INI file into versioninfo. Numbers that are missing become 0. MD5 and
        /// diffmethod are assigned only when non-empty, so earlier values in the passed struct
        /// survive. Values longer than the 500-character buffer are truncated by the Win32 call.
        /// </summary>
        void read_version_info(string version_file, ref VERSIONINFO versioninfo)
        {
            Trace.WriteLine("AuDownload::read_version_info(" + version_file + ")", CATEGORY);

            StringBuilder sb = new StringBuilder(500);
            uint bytesread;

            // Section and key names are used exactly as spelled here and must match the files on
            // the server.
            versioninfo.version = GetPrivateProfileInt("versiononfo", "version", 0, version_file);
            bytesread = GetPrivateProfileString("versiononfo", "MD5", "", sb, (uint)sb.Capacity, version_file);
            if (bytesread > 0)
                versioninfo.md5 = sb.ToString();
            versioninfo.oldestpatch = GetPrivateProfileInt("versiononfo", "oldestpatch", 0, version_file);
            // Any non-zero value means true.
            versioninfo.nopatch = (GetPrivateProfileInt("versiononfo", "nopatch", 0, version_file) == 0) ? false : true;
            // The same StringBuilder is reused; the Win32 call overwrites its contents and
            // ToString reads the new value.
            bytesread = GetPrivateProfileString("versiononfo", "diffmethod", "", sb, (uint)sb.Capacity, version_file);
            if (bytesread > 0)
                versioninfo.diffmethod = sb.ToString();


            Trace.WriteLine("version: " + versioninfo.version, CATEGORY);
            Trace.WriteLine("md5: " + versioninfo.md5, CATEGORY);
            Trace.WriteLine("oldestpatch: " + versioninfo.oldestpatch, CATEGORY);
            Trace.WriteLine("nopatch: " + versioninfo.nopatch, CATEGORY);
            Trace.WriteLine("diffmethod: " + versioninfo.diffmethod, CATEGORY);
        }





        /// <summary>
        /// Reads the plugin config and creates the diff plugin from the named assembly and class,
        /// then initialises it. It returns false on any failure, leaving m_AuDiff unusable for
        /// patching.
        /// </summary>
        public bool Init()
        {
            Trace.WriteLine("AuDownload::Init()", CATEGORY);
            PLUGINS p = new PLUGINS();

            if (read_plugins_config(ref p) == false)
            {
                return false;
            }

            try
            {
                // CreateInstance loads the assembly by name and returns a handle. Unwrap gives the
                // object, and the cast throws if it does not implement IAUPlugin. Empty or null
                // names also throw, and the catch below handles all of these.
                ObjectHandle handle = Activator.CreateInstance(p.diffassembly, p.diffobjectclass);
                this.m_AuDiff = (IAUPlugin)handle.Unwrap();
                this.m_AuDiff.Init();
            }
            catch (Exception exc)
            {
                Trace.WriteLine("error: loading plug-ins exception " + exc.Message, CATEGORY);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads "&lt;path of the running executable&gt;.plugins.xml", for example
        /// "C:\app\svc.exe.plugins.xml". The first load uses XmlDocument with no resolver and is
        /// then discarded; it throws on malformed XML before the XPath read runs. Returns false on
        /// any error.
        /// </summary>
        private bool read_plugins_config(ref PLUGINS plugins)
        {
            Trace.WriteLine("AuDownload::read_plugins_config()", CATEGORY);

            try
            {
                string filename = Process.GetCurrentProcess().MainModule.FileName + ".plugins.xml";

                StreamReader reader = new StreamReader(filename);
                XmlDocument xml_doc = new XmlDocument();
                xml_doc.XmlResolver = null;
                xml_doc.Load(reader);
                reader.Close();

                XPathDocument doc = new XPathDocument(filename);
                XPathNavigator nav = doc.CreateNavigator();
                // Selects every child of the Plugins root. When several DiffPlugin elements exist,
                // the last one wins. A missing attribute reads as an empty string.
                XPathExpression expr = nav.Compile("/Plugins/*");
                XPathNodeIterator it = nav.Select(expr);

                while (it.MoveNext())
                {
                    if (it.Current.LocalName.Equals("DiffPlugin"))
                    {
                        plugins.diffassembly = it.Current.GetAttribute("assembly", "");
                        plugins.diffobjectclass = it.Current.GetAttribute("objectclass", "");
                    }
                }
                return true;
            }
            catch (Exception exc)
            {
                Trace.WriteLine("error: Reading plugin config: " + exc.Message);
                return false;
            }
        }


        /// <summary>
        /// Safe to call when Init failed or was never called, because it checks for null.
        /// </summary>
        public void Uninit()
        {
            Trace.WriteLine("AuDownload::Uninit()", CATEGORY);

            if (this.m_AuDiff != null)
            {
                this.m_AuDiff.Uninit();
                this.m_AuDiff = null;
            }
        }


        /// <summary>
        /// Copies typed settings from parm into the context. Casting a missing key to string gives
        /// null without error, but casting a missing key to bool or int throws. In that case the
        /// method returns false and DoWork stops. content_length of -1 means "unknown" to
        /// DownloadFilePost.
        /// </summary>
        bool init_context(Hashtable parm, ref CONTEXT context)
        {
            Trace.WriteLine("AuDownload::init_context()", CATEGORY);

            try
            {
                context.engineid = (string)parm["ENGINEID"];
                context.workingdirectorybase = (string)parm["WORKINGDIRECTORYBASE"];
                context.basename = (string)parm["BASENAME"];
                context.checkupdates = (bool)parm["CHECKUPDATES"];
                context.remotepath = (string)parm["REMOTEPATH"];
                context.user = (string)parm["USER"];
                context.password = (string)parm["PASSWORD"];
                context.proxyenabled = (bool)parm["PROXYENABLED"];
                context.proxyeserver = (string)parm["PROXYESERVER"];
                context.proxyport = (int)parm["PROXYPORT"];
                context.proxyauthenabled = (bool)parm["PROXYAUTHENABLED"];
                context.proxyuser = (string)parm["PROXYUSER"];
                context.proxypw = (string)parm["PROXYPW"];
                context.differentialupdate = (bool)parm["DIFFERENTIALUPDATE"];
                context.incrementaldifferentialupdates = (bool)parm["INCREMENTALDIFFERENTIALUPDATES"];
                context.incrementalupdatespatchtemplate = (string)parm["INCREMENTALUPDATESPATCHTEMPLATE"];
                context.licensekey = (string)parm["LICENSEKEY"];
                context.administratoremail = (string)parm["ADMINISTRATOREMAIL"];
                context.prodcode = (string)parm["PRODCODE"];
                context.prodcodeexact = (string)parm["PRODCODEEXACT"];
                context.prodver = (string)parm["PRODVER"];
                context.build = (string)parm["BUILD"];
                context.installID = (string)parm["INSTALLID"];
                context.content_length = -1;
                context.bytes_received_total = -1;
            }
            catch (Exception exc)
            {
                Trace.WriteLine("error: initializing context exception " + exc.ToString(), CATEGORY);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Without resume, sends one POST. With resume, it first POSTs and then sends GET range
        /// requests to the URI the first response came from. It stops when the byte count reaches
        /// content_length, when the length is unknown, or when a request yields no bytes. A request
        /// that fails after receiving some data leads to another ranged request. Example: length
        /// 1000, first request gets 600 and breaks, the next asks from byte 600, gets 400, and the
        /// total reaches 1000.
        /// </summary>
        bool DownloadFilePost(ref CONTEXT context, bool update_downloadcount)
        {
            // The counters restart for each file, because the same context is reused for every
            // download.
            context.bytes_received_total = 0;
            context.download_first_part = true;
           
            if ( context.internal_use_http_resume == false )
            {
                return DownloadFilePost2(ref context, update_downloadcount);
            }
            
            bool success = false;

            while (true)
            {                
                if ( context.download_first_part == true)
                {
                    success = DownloadFilePost2(ref context, update_downloadcount);
                }
                else
                {
                    success = DownloadFileDirect(ref context, update_downloadcount);
                }
                
                // A Content-Length of -1 leaves no way to tell whether the file is complete, so
                // the last result is returned as is.
                if (context.content_length == -1)
                {
                    //Unable to determine content length
                    break;
                }

                if (context.bytes_received_total == context.content_length)
                {
                    break;
                }

                //No new data in this request
                if ( context.bytes_received_in_last_request == 0 )
                {
                    // A request that added nothing would repeat forever, so the loop fails
                    // instead.
                    success = false;
                    break;
                }
                
                context.download_first_part = false;
            }            

            return success;
        }


        /// <summary>
        /// Sends one POST to remoteurl with Basic credentials and the configured proxy. The body is
        /// written asynchronously by WriteCallback while this thread waits. It then checks
        /// Last-Modified, Content-Range and content type, and streams the body to localdownloadpath
        /// in 8 KB chunks. Failures are recorded in DOWNLOADFINALSTATE and return false.
        /// </summary>
        bool DownloadFilePost2(ref CONTEXT context, bool update_downloadcount)
        {
            Trace.WriteLine("AuDownload::DownloadFilePost()", CATEGORY);

            // Reset so that the wait below blocks until this request's body has been written, not
            // an earlier one.
            context.allDone.Reset();


            // reset count for part download
            context.bytes_received_in_last_request = 0;

            BinaryWriter writevs = null;
            BinaryReader readvs = null;
            HttpWebResponse response = null;

            try
            {
                string baseurl = context.current_server;

                HttpWebRequest Httpreq = (HttpWebRequest)WebRequest.Create(context.remoteurl);
                
                // Add credentials
                CredentialCache cc = new CredentialCache(); 		
                // The same credentials are registered for both the full URL and the server root;
                // PreAuthenticate sends them without waiting for a challenge.
                cc.Add(new Uri(context.remoteurl), "Basic", new NetworkCredential(context.user, context.password));
                cc.Add(new Uri(baseurl), "Basic", new NetworkCredential(context.user, context.password));
                Httpreq.Credentials = cc;
                Httpreq.PreAuthenticate = true; 		

                if (context.proxyenabled == true)
                {
                    // The proxy address is built as "host:port" from the settings.
                    WebProxy myProxy = new WebProxy(context.proxyeserver + ":" + context.proxyport);
                    if (context.proxyauthenabled == true)
                    {
                        NetworkCredential myNetworkCredential = new NetworkCredential(context.proxyuser, context.proxypw, "");
                        myProxy.Credentials = myNetworkCredential;
                    }
                    else
                    {
                        // Without proxy authentication settings, the current Windows user's
                        // credentials are offered to the proxy.
                        myProxy.Credentials = CredentialCache.DefaultCredentials;
                    }

                    Httpreq.Proxy = myProxy;
                }
                else
                {
                    Httpreq.Proxy = WebRequest.DefaultWebProxy;
                }

                // Carries the request, the POST text and the event to WriteCallback. The callback
                // sets the event held here, and the wait below uses context.allDone, so the two
                // must be the same event or the wait never ends.
                RequestState readState = new RequestState(ref context);
                readState.Request = Httpreq;


                Httpreq.ContentType = "application/x-www-form-urlencoded";
                readState.PostData = context.postdata;

                readState.Request.Method = "POST";
                readState.Request.ContentType = "application/x-www-form-urlencoded";

                // Tell server which part we want to download
                if (context.internal_use_http_resume && context.download_first_part == false)
                    Httpreq.AddRange(Convert.ToInt32(context.bytes_received_total));

                Trace.WriteLine("Starting async request", CATEGORY);
                // The callback runs on a thread-pool thread once the request stream is available.
                Httpreq.BeginGetRequestStream(new AsyncCallback(WriteCallback), readState);
                Trace.WriteLine("async request started, getting response", CATEGORY);


                Trace.WriteLine("waiting for WriteCallback to complete", CATEGORY);
                // Waits until the body has been written and the stream closed, so GetResponse
                // sends a complete request.
                context.allDone.WaitOne();


                response = (HttpWebResponse)(Httpreq.GetResponse());
                Trace.WriteLine("got reponse", CATEGORY);

                context.http_status_code = response.StatusCode;

                Trace.WriteLine("StatusCode: " + response.StatusCode, CATEGORY);
                Trace.WriteLine("Last modified: " + response.LastModified.ToString(), CATEGORY);
                               	

                // The first part's Last-Modified is the reference. A later part whose time differs
                // by more than HTTPRESUMETIMESTAMPTHRESHOLD seconds is rejected, so parts of a
                // file that changed on the server are not joined. With a threshold of 60, a
                // difference of 300 seconds fails.
                if (context.download_first_part == true)
                {
                    // No need to check.

                    context.last_modified_first_part = response.LastModified;
                }
                else
                {
                    context.last_modified_last_part = response.LastModified;


                    TimeSpan ts = context.last_modified_last_part.Subtract(context.last_modified_first_part);
                    if (Math.Abs(Convert.ToInt32(ts.TotalSeconds)) > (int)context.parm["HTTPRESUMETIMESTAMPTHRESHOLD"])
                    {
                        Trace.WriteLine("time difference too large (" + Math.Abs(Convert.ToInt32(ts.TotalSeconds)) + " seconds)", CATEGORY);
                        return false;
                    }
                }


                // Check Content-Range
                context.content_range = "";
                // A Content-Range header must parse and match: its total must equal content_length
                // and its start must equal the bytes already received. With 600 of 1000 bytes
                // received, "bytes 600-999/1000" passes; an unparseable header fails the request.
                foreach (string key in response.Headers.Keys)
                {
                    if (key == "Content-Range")
                    {
                        context.content_range = response.Headers[key];

                        Trace.WriteLine("Content-Range: " + context.content_range, CATEGORY);

                        long start, end, total;
                        if (parse_content_range(context.content_range, out start, out end, out total) == true)
                        {
                            if ( total != context.content_length )
                            {
                                Trace.WriteLine("warning: content length mismatch, got " + total + ", expetected " + context.content_length, CATEGORY);
                                return false;
                            }
                            if ( start != context.bytes_received_total )
                            {
                                Trace.WriteLine("warning: range position mismatch, got " + start + ", expected " + context.bytes_received_total, CATEGORY);
                                return false;
                            }
                            break;
                        }
                        return false;
                    }
                }

                Trace.WriteLine("response URI: " + response.ResponseUri, CATEGORY);
                // Stored for DownloadFileDirect, which requests the remaining parts from this URI,
                // the one that actually served the first response.
                context.content_uri = response.ResponseUri.ToString();

                // Only the first response gives the full length; later ranged responses report
                // only the size of their range.
                if ( context.download_first_part == true )                
                    context.content_length = response.ContentLength;

                string contenttype = response.ContentType;
                Trace.WriteLine("Content-Length: " + response.ContentLength, CATEGORY);

                // Turns "text/plain; charset=..." into "text/plain" so it matches the accepted
                // list. Other types must match exactly, including any parameters.
                if (contenttype.StartsWith("text/plain") == true)
                {
                    contenttype = "text/plain";
                }

                if (context.accepted_content_type.Contains(contenttype) == true)
                {
                    readvs = new BinaryReader(response.GetResponseStream());
                    FileStream fs = null;

                    // Later parts append after the bytes already on disk; the first part creates
                    // or truncates the file.
                    if (context.internal_use_http_resume && context.download_first_part == false)
                    {

                        fs = new FileStream(context.localdownloadpath, FileMode.Append);
                        writevs = new BinaryWriter(fs);                        
                    }
                    else
                    {
                        fs = new FileStream(context.localdownloadpath, FileMode.Create);
                        writevs = new BinaryWriter(fs);
                    }

                    byte[] data = new byte[8192];
                    int bytes = readvs.Read(data, 0, 8192);

                    while (bytes > 0)
                    {
                        writevs.Write(data, 0, bytes);                        
                        // bytes_received_total is the resume position and the completion test;
                        // bytes_received_in_last_request tells DownloadFilePost whether this
                        // request made progress.
                        context.bytes_received_total += bytes;

                        context.bytes_received_in_last_request += bytes;

                        if (update_downloadcount == true)
                        {
                            // AUDOWNLOADSIZE must already hold a boxed long, or the cast throws
                            // and the request ends with FAILED_OTHER.
                            long downloadsize = (long)context.parm["AUDOWNLOADSIZE"];
                            downloadsize += bytes;
                            context.parm["AUDOWNLOADSIZE"] = downloadsize;
                        }

                        bytes = readvs.Read(data, 0, 8192);

                        // Checked after each chunk; a stop leaves the partial file on disk and
                        // returns false.
                        if (context.stopevent.WaitOne(0, false))
                        {
                            Trace.WriteLine("Stop requested", CATEGORY);
                            return false;
                        }
                    }


                    // allDone was set by the callback and not reset since, so this returns at
                    // once.
                    context.allDone.WaitOne();
                    response.Close();

                    return true;
                }
                else
                {

                    Trace.WriteLine("error: unexpected ContentType: " + response.ContentType, CATEGORY);
                    Trace.WriteLine("error: StatusCode: " + (int)response.StatusCode, CATEGORY);
                    // A wrong content type is recorded together with the HTTP status so the caller
                    // can see both.
                    context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.FAILED_CONTENTTYPE;
                    context.parm["DOWNLOADFINALSTATEERROR"] = "Status: " + (int)response.StatusCode + " ContentType: " + response.ContentType;
                    return false;
                }
            }

            catch (WebException we)
            {
                Trace.WriteLine("error: Web request error", CATEGORY);
                // ProtocolError means the server answered with an error status, recorded as
                // FAILED_PROTOCOL_ERROR with its code and description. DNS, connect, timeout and
                // TLS problems become FAILED_CONNECT.
                if (we.Status == WebExceptionStatus.ProtocolError)
                {
                    Trace.WriteLine("error: Protocol error", CATEGORY);
                    Trace.WriteLine("error: Status: " + (int)((HttpWebResponse)we.Response).StatusCode, CATEGORY);
                    if (((HttpWebResponse)we.Response).StatusDescription != null)
                        Trace.WriteLine("error: Status Description: " + ((HttpWebResponse)we.Response).StatusDescription, CATEGORY);

                    context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.FAILED_PROTOCOL_ERROR;
                    context.parm["DOWNLOADFINALSTATEERROR"] = "Server response: " +
                            (int)((HttpWebResponse)we.Response).StatusCode + " " +
                            (((HttpWebResponse)we.Response).StatusDescription != null ? ((HttpWebResponse)we.Response).StatusDescription : "");
                }
                else
                {
                    Trace.WriteLine("error: Status: " + we.Status, CATEGORY);
                    Trace.WriteLine("error: Message: " + we.Message, CATEGORY);

                    context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.FAILED_CONNECT;
                    context.parm["DOWNLOADFINALSTATEERROR"] = we.Message;
                }

                return false;
            }

            catch (Exception exc)
            {
                Trace.WriteLine("error: DownloadFilePost2() exception: " + exc.ToString(), CATEGORY);

                // Any other exception, such as a file I/O error or a bad cast from parm, is
                // recorded as FAILED_OTHER.
                context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.FAILED_OTHER;
                context.parm["DOWNLOADFINALSTATEERROR"] = exc.Message;

                return false;
            }
            finally
            {
                // Closing the writer also closes its FileStream, and closing the reader closes the
                // response stream.
                if (writevs != null)
                    writevs.Close();
                if (readvs != null)
                    readvs.Close();
                if (response != null)
                    response.Close();
            }
        }


        /// <summary>
        /// Fetches a later part with GET from the URI the first response came from, asking for
        /// bytes from bytes_received_total onward. It runs the same checks and writes the same way
        /// as DownloadFilePost2, except that Last-Modified may differ by at most 5 hours. A first
        /// part at 10:00 and a later one at 16:00 differ by 6 hours and fail.
        /// </summary>
        bool DownloadFileDirect(ref CONTEXT context, bool update_downloadcount)
        {
            Trace.WriteLine("AuDownload::DownloadFileDirect()", CATEGORY);

            // reset count for part download
            context.bytes_received_in_last_request = 0;

            BinaryWriter writevs = null;
            BinaryReader readvs = null;
            HttpWebResponse response = null;

            try
            {	
                string baseurl = context.current_server;
                HttpWebRequest Httpreq = (HttpWebRequest)WebRequest.Create(context.content_uri);
                
                // Add credentials
                CredentialCache cc = new CredentialCache(); 	
                cc.Add(new Uri(context.remoteurl), "Basic", new NetworkCredential(context.user, context.password));
                cc.Add(new Uri(baseurl), "Basic", new NetworkCredential(context.user, context.password));
                Httpreq.Credentials = cc;
                Httpreq.PreAuthenticate = true;

                if (context.proxyenabled == true)
                {
                    WebProxy myProxy = new WebProxy(context.proxyeserver + ":" + context.proxyport);
                    if (context.proxyauthenabled == true)
                    {
                        NetworkCredential myNetworkCredential = new NetworkCredential(context.proxyuser, context.proxypw, "");
                        myProxy.Credentials = myNetworkCredential;
                    }
                    else
                    {
                        myProxy.Credentials = CredentialCache.DefaultCredentials;
                    }

                    Httpreq.Proxy = myProxy;

                }
                else
                {
                    Httpreq.Proxy = WebRequest.DefaultWebProxy;
                }

                // Tell server which part we want to download
                if (context.internal_use_http_resume && context.download_first_part == false)
                    Httpreq.AddRange(Convert.ToInt32(context.bytes_received_total));


                // use HTTP GET
                Httpreq.Method = "GET";
                // No request body is sent, so unlike the POST path there is no callback to wait
                // for before GetResponse.
                response = (HttpWebResponse)(Httpreq.GetResponse());
                Trace.WriteLine("got reponse", CATEGORY);

                context.http_status_code = response.StatusCode;

                Trace.WriteLine("StatusCode: " + response.StatusCode, CATEGORY);
                Trace.WriteLine("Last modified: " + response.LastModified.ToString(), CATEGORY);

                if (context.download_first_part == true)
                {
                    context.last_modified_first_part = response.LastModified;
                }
                else
                {
                    context.last_modified_last_part = response.LastModified;

                    TimeSpan ts = context.last_modified_last_part.Subtract(context.last_modified_first_part);
                    if (Math.Abs(ts.TotalHours) > 5)
                    {
                        Trace.WriteLine("time difference too large (" + Math.Abs(ts.TotalHours) + " hours)", CATEGORY);
                        return false;
                    }
                }

                // Check Content-Range
                context.content_range = "";
                foreach (string key in response.Headers.Keys)
                {
                    if (key == "Content-Range")
                    {
                        context.content_range = response.Headers[key];

                        Trace.WriteLine("Content-Range: " + context.content_range, CATEGORY);

                        long start, end, total;
                        if (parse_content_range(context.content_range, out start, out end, out total) == true)
                        {
                            if (total != context.content_length)
                            {
                                Trace.WriteLine("warning: content length mismatch, got " + total + ", expetected " + context.content_length, CATEGORY);
                                return false;
                            }
                            if (start != context.bytes_received_total)
                            {
                                Trace.WriteLine("warning: range position mismatch, got " + start + ", expected " + context.bytes_received_total, CATEGORY);
                                return false;
                            }
                            break;
                        }
                        return false;
                    }
                }

                Trace.WriteLine("response URI: " + response.ResponseUri, CATEGORY);
                
                // content_length stays as set by the first POST, because this method runs only for
                // later parts.
                if (context.download_first_part == true)
                    context.content_length = response.ContentLength;

                string contenttype = response.ContentType;
                Trace.WriteLine("Content-Length: " + response.ContentLength, CATEGORY);

                if (contenttype.StartsWith("text/plain") == true)
                {
                    contenttype = "text/plain";
                }

                if (context.accepted_content_type.Contains(contenttype) == true)
                {
                    readvs = new BinaryReader(response.GetResponseStream());
                    FileStream fs = null;

                    if (context.internal_use_http_resume && context.download_first_part == false)
                    {

                        fs = new FileStream(context.localdownloadpath, FileMode.Append);
                        writevs = new BinaryWriter(fs);                        
                    }
                    else
                    {
                        fs = new FileStream(context.localdownloadpath, FileMode.Create);
                        writevs = new BinaryWriter(fs);
                    }

                    
                    byte[] data = new byte[8192];
                    int bytes = readvs.Read(data, 0, 8192);

                    while (bytes > 0)
                    {
                        writevs.Write(data, 0, bytes);
                        
                        context.bytes_received_total += bytes;                        

                        context.bytes_received_in_last_request += bytes;

                        if (update_downloadcount == true)
                        {
                            long downloadsize = (long)context.parm["AUDOWNLOADSIZE"];
                            downloadsize += bytes;
                            context.parm["AUDOWNLOADSIZE"] = downloadsize;
                        }
                        
                        bytes = readvs.Read(data, 0, 8192);

                        if (context.stopevent.WaitOne(0, false))
                        {
                            Trace.WriteLine("Stop requested", CATEGORY);
                            return false;
                        }
                    }


                    // allDone is not reset in this method and stays set from the earlier POST, so
                    // this wait returns at once.
                    context.allDone.WaitOne();
                    response.Close();

                    return true;
                }
                else
                {

                    Trace.WriteLine("error: unexpected ContentType: " + response.ContentType, CATEGORY);
                    Trace.WriteLine("error: StatusCode: " + (int)response.StatusCode, CATEGORY);
                    context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.FAILED_CONTENTTYPE;
                    context.parm["DOWNLOADFINALSTATEERROR"] = "Status: " + (int)response.StatusCode + " ContentType: " + response.ContentType;
                    return false;
                }
            }

            catch (WebException we)
            {
                Trace.WriteLine("error: Web request error", CATEGORY);
                if (we.Status == WebExceptionStatus.ProtocolError)
                {
                    Trace.WriteLine("error: Protocol error", CATEGORY);
                    Trace.WriteLine("error: Status: " + (int)((HttpWebResponse)we.Response).StatusCode, CATEGORY);
                    if (((HttpWebResponse)we.Response).StatusDescription != null)
                        Trace.WriteLine("error: Status Description: " + ((HttpWebResponse)we.Response).StatusDescription, CATEGORY);

                    context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.FAILED_PROTOCOL_ERROR;
                    context.parm["DOWNLOADFINALSTATEERROR"] = "Server response: " +
                            (int)((HttpWebResponse)we.Response).StatusCode + " " +
                            (((HttpWebResponse)we.Response).StatusDescription != null ? ((HttpWebResponse)we.Response).StatusDescription : "");
                }
                else
                {
                    Trace.WriteLine("error: Status: " + we.Status, CATEGORY);
                    Trace.WriteLine("error: Message: " + we.Message, CATEGORY);

                    context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.FAILED_CONNECT;
                    context.parm["DOWNLOADFINALSTATEERROR"] = we.Message;
                }

                return false;
            }

            catch (Exception exc)
            {
                Trace.WriteLine("error: DownloadFilePost2() exception: " + exc.ToString(), CATEGORY);

                context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.FAILED_OTHER;
                context.parm["DOWNLOADFINALSTATEERROR"] = exc.Message;

                return false;
            }
            finally
            {
                if (writevs != null)
                    writevs.Close();
                if (readvs != null)
                    readvs.Close();
                if (response != null)
                    response.Close();
            }
        }

        /// <summary>
        /// Extracts start, end and total from a header such as "bytes 600-999/1000", which gives
        /// 600, 999 and 1000, ignoring case. A header with "*" in place of a number does not match
        /// and returns false. Numbers above Int32.MaxValue make Convert.ToInt32 throw, which the
        /// catch turns into false.
        /// </summary>
        bool parse_content_range(string s, out long start, out long end, out long total)
        {
            start = 0;
            end = 0;
            total = 0;
            try
            {

                Regex rx = new Regex(@"bytes (\d+)\-(\d+)\/(\d+)", RegexOptions.IgnoreCase);

                Match m = rx.Match(s);

                if (m.Success == true)
                {
                    start = Convert.ToInt32(m.Groups[1].Value, 10);
                    end = Convert.ToInt32(m.Groups[2].Value, 10);
                    total = Convert.ToInt32(m.Groups[3].Value, 10);
                    return true;
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine("parse_content_range exception: " + exc.ToString(), CATEGORY);
                return false;
            }
            Trace.WriteLine("no regex match", CATEGORY);

            return false;
        }	

        // Write the post data to the request stream.
        static private void WriteCallback(IAsyncResult asynchronousResult)
        {
            // Ends the asynchronous stream request and writes the POST text. The event is set in
            // the finally block, so the waiting thread always resumes, even when writing failed;
            // such errors are only traced here.
            Trace.WriteLine("WriteCallback()", CATEGORY);

            Stream postStream = null;
            ManualResetEvent e = null;

            try
            {
                RequestState myRequestState = (RequestState)asynchronousResult.AsyncState;
                WebRequest myWebRequest = myRequestState.Request;
                e = myRequestState.allDone;
                postStream = myWebRequest.EndGetRequestStream(asynchronousResult);

                // Convert the string into a byte array.
                string postData = myRequestState.PostData;
                // ASCII encoding turns any non-ASCII character into '?'.
                byte[] byteArray = Encoding.ASCII.GetBytes(postData);

                // Write to the request stream.
                postStream.Write(byteArray, 0, byteArray.Length);

            }
            catch (Exception exc)
            {
                Trace.WriteLine("error: WriteCallback exception:" + exc.Message, CATEGORY);
            }
            finally
            {
                if (postStream != null)
                    postStream.Close();
                if (e != null)
                    e.Set();  // Allow main thread to continue
            }
            Trace.WriteLine("WriteCallback() completed", CATEGORY);
        }



        /// <summary>
        /// Empties or creates unzip_target_dir, then extracts every file entry of unzip_source_file
        /// into it. Any entry whose resolved path would fall outside the folder is refused.
        /// Directory entries are skipped, because SaveZipEntry creates parent folders as needed.
        /// unzip_unzpiped_noerror becomes true only after every entry is written.
        /// </summary>
        bool UnZip(ref CONTEXT context)
        {
            Trace.WriteLine("UnZip()", CATEGORY);

            context.unzip_unzpiped_noerror = false;
            ZipFile zip = null;

            try
            {
                DirectoryInfo di = new DirectoryInfo(context.unzip_target_dir);
                if (!di.Exists)
                {
                    di.Create();
                }
                else
                {
                    // Clears earlier contents so that files from a previous update cannot remain
                    // beside the new ones.
                    foreach (string old_file in Directory.GetFiles(context.unzip_target_dir))
                    {
                        File.Delete(old_file);
                    }
                    foreach (string old_dir in Directory.GetDirectories(context.unzip_target_dir))
                    {
                        Directory.Delete(old_dir, true);
                    }
                }

                // Registering the code-page provider makes code page 850 available in .NET Core.
                // SharpZipLib then uses it to decode entry names that lack the UTF-8 flag. This is
                // a process-wide static setting.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                ZipConstants.DefaultCodePage = 850;
                zip = new ZipFile(context.unzip_source_file);

                foreach (ZipEntry entry in zip)
                {
                    Trace.WriteLine("zfile: " + entry.Name, CATEGORY);

                    if (entry.IsDirectory)
                    {
                        Trace.WriteLine("Zip directories not supported", CATEGORY);
                    }
                    else
                    {
                        string target_file = context.unzip_target_dir + Path.DirectorySeparatorChar + entry.Name;
                        // An entry such as "..\x.dll" resolves above the target folder; it is
                        // refused and the unpack fails with FAILED_UNZIP.
                        if (IsInsideDirectory(context.unzip_target_dir, target_file) == false)
                        {
                            Trace.WriteLine("error: zip entry outside target directory: " + entry.Name, CATEGORY);
                            context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.FAILED_UNZIP;
                            context.parm["DOWNLOADFINALSTATEERROR"] = "Invalid zip entry: " + entry.Name;
                            return false;
                        }
                        Stream zip_stream = zip.GetInputStream(entry);
                        // A failed save returns false without writing DOWNLOADFINALSTATE, so the
                        // previous value remains.
                        if (SaveZipEntry(target_file, zip_stream) == false)
                        {
                            return false;
                        }
                    }
                }

                context.unzip_unzpiped_noerror = true;
                return true;
            }
            catch (Exception exc)
            {
                Trace.WriteLine("error: UnZip() exception: " + exc.Message, CATEGORY);
                context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.FAILED_UNZIP;
                context.parm["DOWNLOADFINALSTATEERROR"] = exc.Message;
                return false;
            }
            finally
            {
                if (zip != null)
                    zip.Close();
            }

        }

        /// <summary>
        /// Resolves both paths and appends one separator to the base, so "C:\a\x.unzipped2\f" does
        /// not count as inside "C:\a\x.unzipped". The comparison ignores case.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(baseDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the entry's parent folder if needed, then copies the stream to the file in 8 KB
        /// chunks, replacing any existing file. Errors are traced and return false. Closing the
        /// writer closes the file; the input stream is left open.
        /// </summary>
        bool SaveZipEntry(string strFile, Stream istream)
        {
            Trace.WriteLine("unpack: " + strFile, CATEGORY);

            string directory = Path.GetDirectoryName(strFile);
            if (!Directory.Exists(directory))
            {
                Trace.WriteLine("creating directory: " + directory, CATEGORY);
                Directory.CreateDirectory(directory);
            }

            BinaryWriter writer = null;

            try
            {
                FileStream fs = new FileStream(strFile, FileMode.Create);
                writer = new BinaryWriter(fs);
                BinaryReader reader = new BinaryReader(istream);

                byte[] data = new byte[8192];
                int bytes = reader.Read(data, 0, 8192);

                while (bytes > 0)
                {
                    writer.Write(data, 0, bytes);
                    bytes = reader.Read(data, 0, 8192);
                }
                return true;
            }
            catch (Exception exc)
            {
                Trace.WriteLine("error: SaveZipEntry exception: " + exc.Message, CATEGORY);
                return false;
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

    }

}
