/*
 * Holds nine outcomes: SUCCESS, NOUPDATEREQUIRED, EXACTVERSIONMATCH and six FAILED_ kinds, which
 * the tests compare by name as AuHost prints them.
 */
using System;

namespace LANDETRO.Common.AutoUpdate.Base
{
    // Outcome of AuDownload, in parm["DOWNLOADFINALSTATE"]
    public enum DOWNLOADFINALSTATE
    {
        SUCCESS,
        NOUPDATEREQUIRED,
        EXACTVERSIONMATCH,
        FAILED_BACKOFF,
        FAILED_CONTENTTYPE,
        FAILED_PROTOCOL_ERROR,
        FAILED_CONNECT,
        FAILED_OTHER,
        FAILED_UNZIP
    }
}
