/*
 * Base for classes that release resources: the public Dispose runs the virtual Dispose(true) once
 * and suppresses finalization, while the finalizer calls Dispose(false) for objects never
 * disposed.
 */
using System;

namespace BrimerelFisher.Licensing
{
    internal abstract class DisposableObject : IDisposable
    {
        ~DisposableObject()
        {
            Dispose(false);
        }

        protected bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            Dispose(true);

            IsDisposed = true;

            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
