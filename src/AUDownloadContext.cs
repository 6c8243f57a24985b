using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;

using LANDETRO.Common.AutoUpdate.Base;

namespace LANDETRO.Common.AutoUpdate
{
    #region RequestState

    // State object for reading client data asynchronously
    internal class RequestState
    {
        // Client request data.
        public StringBuilder RequestData;

        // Downloaded bytes buffer
        public byte[] BufferRead;

        // Client request handle
        public System.Net.WebRequest Request;

        // Received data target stream
        public Stream ResponseStream;

        // Decoder for converting to strings with UTF8
        public Decoder StreamDecode = System.Text.Encoding.UTF8.GetDecoder();

        // Data to be sent
        public string PostData;

        // Threads sync semaphore
        public System.Threading.ManualResetEvent allDone = null;
        /// <summary>
        /// Each asynchronous read fills at most this many bytes. A 2500-byte response therefore
        /// needs three reads: 1024, 1024 and 452.
        /// </summary>
        private const int BufferSize = 1024;

        /// <summary>
        /// The context is passed by ref so the large struct is not copied just to read its event.
        /// </summary>
        public RequestState(ref CONTEXT context)
        {
            BufferRead = new byte[BufferSize];
            RequestData = new StringBuilder(String.Empty);
            Request = null;
            ResponseStream = null;
            PostData = "";
            // This copies the event reference, not the event, so both objects hold the same
            // ManualResetEvent. Signalling it from the request state releases whoever waits on
            // context.allDone.
            allDone = context.allDone;
        }
    }

    #endregion

    #region LANDETROKey

    /// <summary>
    /// Provides encryption for LANDETRO  purposes
    /// </summary>
    public class LANDETROKey
    {
        /// <summary>
        /// Encryption key
        /// </summary>
        private const string key = "RC4_KEY_PLACEHOLDER";

        /// <summary>
        /// XML data to be encrypted
        /// <Data>
        ///     <WebMonVer>Version, with a decimal point, taken from WebMonWin or some other valid program requesting fixes</WebMonVer>
        /// </Data>
        /// </summary>
        private const string dataStructure = "<Data>" +
                                                  "<WebMonVer>{0}</WebMonVer>" +
                                              "</Data>";

        /// <summary>
        /// Receives a structure, builds the needed XML, encrypts it with RC4 and base64 encoding
        /// </summary>
        /// <param name="landetroKeyStruct">Input parameters</param>
        /// <returns>base64 encoded string ready to be used as HTTP GET parameter</returns>
        public static string GetHashData(GFIKEYSTRUCT landetroKeyStruct)
        {
            // A null webMonVer formats as an empty string, giving
            // "<Data><WebMonVer></WebMonVer></Data>" rather than an exception.
            string inclear = string.Format(dataStructure, landetroKeyStruct.webMonVer);
            RC4Engine rc4enc = new RC4Engine();

            rc4enc.EncryptionKey = key;
            rc4enc.InClearText = inclear;
            byte[] encResult = rc4enc.Encrypt();

            // Base64 turns every 3 bytes into 4 characters, rounding up. A 40-byte ciphertext
            // becomes 56 characters, including padding.
            return Convert.ToBase64String(encResult);
        }

        /// <summary>
        /// Parameters passed from WebMon to the LANDETRO Key
        /// </summary>
        public struct GFIKEYSTRUCT
        {
            /// <summary>
            /// In a default GFIKEYSTRUCT this is null.
            /// </summary>
            public string webMonVer;
        }
    }

    #endregion

    #region CONTEXT

    /// <summary>
    /// CONTEXT is a struct, so assigning or passing it by value copies every field. Value fields
    /// such as counters, flags and version numbers diverge between copies. Reference fields (lists,
    /// hashtables, events, Random) stay shared by all copies.
    /// </summary>
    internal struct CONTEXT
    {
        // Engine ID -> used to build the server list
        public string engineid;      
  
        // Path to the directory where files will be stored before being xferred
        public string workingdirectorybase;

        // Base name for the produced 
        public string basename;

        public bool checkupdates;

        public string remotepath;
        public string user;
        public string password;

        public bool proxyenabled;
        public string proxyeserver;
        public int proxyport;
        public bool proxyauthenabled;
        public string proxyuser;
        public string proxypw;

        public bool differentialupdate;

        public bool incrementaldifferentialupdates;
        public string incrementalupdatespatchtemplate;

        public string licensekey;
        public string administratoremail;
        public string prodcode;
        public string prodcodeexact;
        public string prodver;
        public string build;
        public string installID;

        /// <summary>
        /// This is untyped, so elements come back as object and must be cast when read.
        /// </summary>
        public ArrayList serverlist;
        
        /// <summary>
        /// This instance is shared by every copy of the context.
        /// </summary>
        public Random random;
        public string current_server;  // Name of the updated server selected each time MoveToNextServer is called
        public string engine_directory; // Full path to the directory where files will be stored before being xferred (current_server appended)

        public string local_version_file; // Full path to the version file applied
        public string local_version_file_tmp; // Temporary full path to the version file
        public string local_version_file_checked; // Full path to the version file that has already been checked

        /// <summary>
        /// VERSIONINFO is a struct, so this holds its own copy. Changing a copy taken elsewhere
        /// does not update the context.
        /// </summary>
        public VERSIONINFO local_version; // Local version information
        public VERSIONINFO remote_version; // Remote version information

        public string local_full_file_tmp; // Full path to the temporary full update file

        public string version_file_name;
        public string full_file_name;
        public string full_file_name_inner;
        public string patch_file_name;
        public string local_full_patch_path;
        public List<string> local_patches; // List of local patches
        
        public string remote_baseurl;
        public string remote_version_file;
        public string remote_full_file;

        public string postdata;     // data to be posted to the web connection
        public string remoteurl;
        public string localdownloadpath;

        // Synchronization 
        public System.Threading.ManualResetEvent allDone;
        /// <summary>
        /// This is a separate event from allDone, so stopping and request completion are signalled
        /// independently.
        /// </summary>
        public System.Threading.ManualResetEvent stopevent;

        // List of accepted content types to avoid invalid file download
        public ArrayList accepted_content_type;

        // Result of HTTP HEAD
        public long content_length;

        // Bytes downloaded from this engine instance
        public long bytes_received_total;

        // Bytes downloaded in the last request
        public long bytes_received_in_last_request;
        
        // Internal use http resume.
        public bool internal_use_http_resume;

        // Last modified of the first part
        public DateTime last_modified_first_part;

        // Last modified of the last part
        public DateTime last_modified_last_part;
        
        // HTTP status code for current URL
        public System.Net.HttpStatusCode http_status_code;

        // Download first part flag.
        public bool download_first_part;

        // Content range
        public string content_range;

        // Physically downloaded resource
        public string content_uri;

        // Source file to be unzipped
        public string unzip_source_file;

        // Target directory for the unzip operation
        public string unzip_target_dir;

        // Unzip operation outcome
        public bool unzip_unzpiped_noerror;

        // Hashtable of extra parmeters that can be passed around
        public Hashtable parm;

        // LANDETRO Reference
        public IAUCoreContext aucore;
    }

    internal struct PLUGINS
    {
        public string diffassembly;
        public string diffobjectclass;
    }

    #endregion

    #region VERSIONINFO

    // File version and MD5 checksum, as well as metadata
    internal struct VERSIONINFO
    {        
        /// <summary>
        /// This is unsigned, so it cannot be negative, and a default VERSIONINFO has version 0 and
        /// a null md5.
        /// </summary>
        public uint version;    // Version number
        public string md5;      // MD5 Checksum
        public uint oldestpatch;// Oldest patch file we can apply from this version to get to the latest full version
        public bool nopatch;    // Flag (default false). Versions may be flagged to force a full update
        public string diffmethod; // Diff method
    }   

    #endregion 
}
