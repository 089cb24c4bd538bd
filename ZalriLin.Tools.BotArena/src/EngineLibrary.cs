/*
 * Finds the engine's native library on disk and makes the engine binding load it from there.
 * Locate tries a list of candidate paths in order, keeps the first existing file as a full path,
 * and registers a DllImport resolver for the assembly that declares EngineApi. The result is
 * cached in a static field, so later calls return it at once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using ZalriLin.Engine;

namespace ZalriLin.Tools.BotArena
{
    // EngineApi's DllImport targets ygol-engine, so the native library is located here and resolved for that
    // assembly only rather than globally.
    
    internal static class EngineLibrary
    {
        private static string path;

        public static string FileName => OperatingSystem.IsWindows() ? "ygol-engine.dll" : "libygol-engine.so";

        // The resolved full path; null until Locate succeeds.
        
        public static string Path => path;

        public static string Locate(string root)
        {
            // The early return also stops the resolver from being registered a second time for the
            // same assembly, which the runtime rejects.
            if (path != null) return path;

            var candidates = OperatingSystem.IsWindows()
                ? new[]
                {
                    Environment.GetEnvironmentVariable("YGOL_ENGINE_DLL"),
                    System.IO.Path.Combine(root, "Assets", "Plugins", "Windows", FileName),
                    System.IO.Path.Combine(root, "ZalriLin_Data", "Plugins", "x86_64", FileName),
                    System.IO.Path.Combine(root, "MDPro3_Data", "Plugins", "x86_64", FileName),
                    System.IO.Path.Combine(AppContext.BaseDirectory, FileName)
                }
                : new[]
                {
                    Environment.GetEnvironmentVariable("YGOL_ENGINE_DLL"),
                    System.IO.Path.Combine(root, "Assets", "Plugins", "Linux", FileName),
                    System.IO.Path.Combine(root, "ZalriLin_Data", "Plugins", FileName),
                    System.IO.Path.Combine(AppContext.BaseDirectory, FileName)
                };

            // The first hit wins. The environment variable is checked before the plugin folders
            // under root, and the executable's own folder comes last. An unset variable gives null
            // and is skipped.
            foreach (string c in candidates)
            {
                if (!string.IsNullOrEmpty(c) && File.Exists(c))
                {
                    path = System.IO.Path.GetFullPath(c);
                    break;
                }
            }

            if (path == null)
                throw new FileNotFoundException(
                    FileName + " not found (looked in $YGOL_ENGINE_DLL, the plugin folders under --root and next to the exe)");

            string found = path;
            // Names other than ygol-engine get IntPtr.Zero, which leaves those libraries to the
            // runtime's default probing.
            NativeLibrary.SetDllImportResolver(typeof(EngineApi).Assembly, (name, asm, searchPath) =>
                name == "ygol-engine" ? NativeLibrary.Load(found) : IntPtr.Zero);
            return path;
        }
    }
}
