using System;
using System.Collections;

namespace LANDETRO.Common.AutoUpdate.Base
{
    /// <summary>
    /// A plug-in of the update core: created, initialised, handed a Hashtable of settings
    /// that it also writes its results into, and released.
    /// </summary>
    public interface IAUPlugin
    {
        bool Init();

        void DoWork(Hashtable parm, IAUCoreContext aucore);

        void Uninit();
    }
}
