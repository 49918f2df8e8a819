using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WebRtcNativeSharp.Pinvoke
{
    /// <summary>
    /// Off Windows the backslash in WebRtcLib's library path is part of the file name, so the library is
    /// loaded there as libWebRtcNativeLib.so from beside this assembly.
    /// </summary>
    internal static class NativeLibraryResolver
    {
        [ModuleInitializer]
        internal static void Register()
        {
            if (!OperatingSystem.IsWindows())
            {
                NativeLibrary.SetDllImportResolver(typeof(NativeLibraryResolver).Assembly, Resolve);
            }
        }

        private static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            return libraryName == WebRtcLib.NativeMethods.DLLPath ? NativeLibrary.Load("WebRtcNativeLib", assembly, searchPath) : IntPtr.Zero;
        }
    }
}
