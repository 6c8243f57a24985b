using System;

namespace LANDETRO.Common.AutoUpdate.Base
{
    // State of a plug-in, reported to the update core
    public enum UPDATESTATE
    {
        AUDOWNLOAD_RUNNING,
        AUDOWNLOAD_FINISHED
    }
}
