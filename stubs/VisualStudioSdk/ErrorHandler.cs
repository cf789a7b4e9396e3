// Stand-in for Microsoft.VisualStudio.ErrorHandler and VSConstants (Microsoft.VisualStudio.Shell.Framework):
// HRESULT helpers the package uses.
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio
{
    /// <summary>HRESULT checks.</summary>
    public static class ErrorHandler
    {
        /// <summary>Throws a COMException for a failure HRESULT; returns <paramref name="hr"/> otherwise.</summary>
        public static int ThrowOnFailure(int hr)
        {
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
            return hr;
        }
    }

    /// <summary>Shell constants.</summary>
    public static class VSConstants
    {
        /// <summary>Success.</summary>
        public const int S_OK = 0;
        /// <summary>Not implemented.</summary>
        public const int E_NOTIMPL = unchecked((int)0x80004001);
    }
}
