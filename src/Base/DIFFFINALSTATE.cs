using System;

namespace LANDETRO.Common.AutoUpdate.Base
{
    // Outcome of the diff plug-in, in parm["DIFFFINALSTATE"]
    public enum DIFFFINALSTATE
    {
        SUCCESS,
        FAILED
    }
}
