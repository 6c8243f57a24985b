// Stand-in for the diff plug-in that AuDownload loads from <host>.plugins.xml: applies
// bsdiff patches with Debian's bspatch (package bsdiff). PATCH applied to OLDFILE gives
// NEWFILE; with INCREMENTALDIFFERENTIALUPDATES the patches named by
// INCREMENTALUPDATESPATCHTEMPLATE for OLDVERSION+1 ... NEWVERSION, from PATCH's folder, in order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using LANDETRO.Common.AutoUpdate.Base;

namespace Stubs
{
    public class AuDiff : IAUPlugin
    {
        private const string CATEGORY = "autoupdate";

        public bool Init()
        {
            Trace.WriteLine("AuDiff::Init()", CATEGORY);
            return true;
        }

        public void DoWork(Hashtable parm, IAUCoreContext aucore)
        {
            string patch = (string)parm["PATCH"];
            string newfile = (string)parm["NEWFILE"];
            List<string> patches = new List<string>();

            if ((bool)parm["INCREMENTALDIFFERENTIALUPDATES"])
            {
                for (uint v = (uint)parm["OLDVERSION"] + 1; v <= (uint)parm["NEWVERSION"]; v++)
                {
                    patches.Add(Path.Combine(Path.GetDirectoryName(patch), String.Format((string)parm["INCREMENTALUPDATESPATCHTEMPLATE"], v)));
                }
            }
            else
            {
                patches.Add(patch);
            }

            bool success = true;
            try
            {
                File.Copy((string)parm["OLDFILE"], newfile, true);
                foreach (string p in patches)
                {
                    Process bspatch = Process.Start("bspatch", new string[] { newfile, newfile + ".part", p });
                    bspatch.WaitForExit();
                    Trace.WriteLine("AuDiff: bspatch " + p + " exit code " + bspatch.ExitCode, CATEGORY);
                    success = bspatch.ExitCode == 0;
                    if (!success)
                    {
                        break;
                    }
                    File.Move(newfile + ".part", newfile, true);
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine("error: AuDiff " + exc.Message, CATEGORY);
                success = false;
            }

            parm["DIFFFINALSTATE"] = success ? DIFFFINALSTATE.SUCCESS : DIFFFINALSTATE.FAILED;
            parm["DIFFAPPLIEDONARCHIVE"] = success;
        }

        public void Uninit()
        {
            Trace.WriteLine("AuDiff::Uninit()", CATEGORY);
        }
    }
}
