// The project's helper for registration-free COM: creates and activates a Win32 activation context from a
// side-by-side manifest, so that COM classes it names can be created without being registered.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Design.SurveyService.Utilities
{
    /// <summary>
    /// Activates a Win32 activation context for as long as the object lives; Dispose deactivates and releases it
    /// </summary>
    public class ActivationContext : IDisposable
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ACTCTX
        {
            public int cbSize;
            public uint dwFlags;
            public string lpSource;
            public ushort wProcessorArchitecture;
            public ushort wLangId;
            public string lpAssemblyDirectory;
            public string lpResourceName;
            public string lpApplicationName;
            public IntPtr hModule;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateActCtx(ref ACTCTX actctx);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ActivateActCtx(IntPtr hActCtx, out IntPtr lpCookie);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeactivateActCtx(uint dwFlags, IntPtr lpCookie);

        [DllImport("kernel32.dll")]
        private static extern void ReleaseActCtx(IntPtr hActCtx);

        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private IntPtr _hActCtx = INVALID_HANDLE_VALUE;
        private IntPtr _cookie = IntPtr.Zero;

        public static bool Is64BitProcess
        {
            get { return IntPtr.Size == 8; }
        }

        /// <summary>
        /// Create and activate an activation context from the supplied manifest, found relative to the bin folder
        /// </summary>
        /// <param name="manifest">The manifest's path</param>
        /// <param name="errorMsg">Set to the reason when the context could not be created or activated</param>
        /// <returns>Returns true if it failed, otherwise false</returns>
        public bool Initialise(string manifest, ref string errorMsg)
        {
            try
            {
                ACTCTX actCtx = new ACTCTX();
                actCtx.cbSize = Marshal.SizeOf(typeof(ACTCTX));
                actCtx.lpSource = Path.Combine(AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory, manifest);

                _hActCtx = CreateActCtx(ref actCtx);
                if (_hActCtx == INVALID_HANDLE_VALUE)
                {
                    errorMsg = string.Format("Failed to create the activation context for '{0}' - error code: {1}", actCtx.lpSource, Marshal.GetLastWin32Error());
                    return true;
                }

                if (!ActivateActCtx(_hActCtx, out _cookie))
                {
                    errorMsg = string.Format("Failed to activate the activation context for '{0}' - error code: {1}", actCtx.lpSource, Marshal.GetLastWin32Error());
                    return true;
                }

                return false;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                errorMsg = string.Format("Activation contexts are not available on this system, so '{0}' was not loaded: {1}", manifest, ex.Message);
                return true;
            }
        }

        public void Dispose()
        {
            if (_cookie != IntPtr.Zero)
            {
                DeactivateActCtx(0, _cookie);
                _cookie = IntPtr.Zero;
            }
            if (_hActCtx != INVALID_HANDLE_VALUE)
            {
                ReleaseActCtx(_hActCtx);
                _hActCtx = INVALID_HANDLE_VALUE;
            }
        }
    }
}
