using System;

namespace LANDETRO.Common.AutoUpdate.Base
{
    /// <summary>
    /// The update core, as the plug-ins see it: they report their state to it.
    /// </summary>
    public interface IAUCoreContext
    {
        void UpdateState(string engineid, UPDATESTATE state, object data);
    }
}
