/*
 * Base for objects passed across remoting by reference. A null lifetime lease keeps them alive
 * until disposed, and Dispose or the finalizer disconnects the object and any nested ones.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;

namespace Ixretix.CustomNode
{
    public class RemoteObject : MarshalByRefObject, IDisposable
    {
        bool _disposed;

        /// <summary>
        /// Subclasses override this to list inner by-reference objects so Disconnect releases them
        /// too; the default yields none.
        /// </summary>
        protected virtual IEnumerable<MarshalByRefObject> NestedMarshalByRefObjects
        {
            get
            {
                yield break;
            }
        }

        ~RemoteObject()
        {
            Dispose(false);
        }

        void Disconnect()
        {
            RemotingServices.Disconnect(this);

            foreach (var i in NestedMarshalByRefObjects)
                RemotingServices.Disconnect(i);
        }

        public sealed override object InitializeLifetimeService() =>
            null;

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if(_disposed)
                return;

            Disconnect();
            _disposed = true;
        }
    }
}
