using System;
using System.Runtime.InteropServices;

namespace ZalriLin.Engine
{
    /// <summary>Stock engine build identity. The version string must equal the one reported by the native
    /// <c>ygol_engine_version</c> export; <see cref="CheckNative"/> enforces that.</summary>
    public static class EngineBinding
    {
        public const string Version = "v1.4.1";

        public static string CheckNative()
        {
            // PtrToStringAnsi returns null for a null pointer. Null never equals Version, so that
            // case also throws.
            var reported = Marshal.PtrToStringAnsi(EngineApi.ygol_engine_version());
            // String == is ordinal, so any difference, including case or whitespace, fails.
            return reported == Version
                ? reported
                : throw new InvalidOperationException(
                    $"ygol-engine reports version '{reported}' but the ZalriLin.Engine binding is '{Version}'; " +
                    "fetch the engine release whose tag equals the binding version.");
        }
    }
}
