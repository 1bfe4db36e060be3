/*
 * Base of the Windows Update Agent wrappers: creates the COM object from its ProgID, holds it as
 * T in _dispatch and releases it on Dispose (DoDispose, which subclasses extend).
 */
using System;
using System.Runtime.InteropServices;

namespace WindowsAgent.Wsus
{
    public abstract class WsusObject<T> : IDisposable where T : class
    {
        protected T _dispatch;

        protected WsusObject(string progId)
        {
            var type = System.Type.GetTypeFromProgID(progId, true);
            _dispatch = (T)Activator.CreateInstance(type);
        }

        public void Dispose()
        {
            DoDispose();
        }

        protected virtual void DoDispose()
        {
            if (_dispatch != null)
            {
                Marshal.ReleaseComObject(_dispatch);
                _dispatch = null;
            }
        }
    }
}
