/*
 * Locates the native engine library from the test assembly's base directory, checks its file name,
 * and checks that it reports the same binding version as the managed EngineBinding.
 */
using System;
using Xunit;
using ZalriLin.Engine;
using ZalriLin.Tools.BotArena;

namespace ZalriLin.Tests.Engine
{
    public class EngineBindingTests
    {
        [Fact]
        public void NativeEngineNextToTheTestsReportsTheBindingVersion()
        {
            // The build copies libygol-engine.so next to the test assembly.
            var path = EngineLibrary.Locate(AppContext.BaseDirectory);

            Assert.EndsWith(EngineLibrary.FileName, path);
            Assert.Equal(EngineBinding.Version, EngineBinding.CheckNative());
        }
    }
}
