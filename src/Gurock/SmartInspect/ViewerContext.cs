/*
 * Abstract base for viewer contexts: keeps the viewer id given at construction, exposes its data
 * as a stream, and disposes by calling Dispose(true) then suppressing finalization.
 */
using System;
using System.IO;

namespace Gurock.SmartInspect
{
	public abstract class ViewerContext : IDisposable
    {
        private ViewerId fVi;

		public abstract Stream ViewerData { get; }

        protected abstract void Dispose(bool disposing);

        protected ViewerContext(ViewerId vi)
        {
            fVi = vi;
        }

        public ViewerId ViewerId
        {
			get { return fVi; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
	}
}
