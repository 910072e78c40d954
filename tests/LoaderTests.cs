/*
 * Checks that loading reads the settings file, fills in defaults for keys it lacks, logs 17
 * mounted patches and leaves 17 Harmony prefixes and postfixes owned by the plug-in's ids.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace ElvoNia.Tests
{
    public class LoaderTests
    {
        [Fact]
        public void Loader_BindsSettingsFromFileAndMountsPatches()
        {
            // From the settings file, and the default of a key that the file leaves out.
            Assert.True(Host.Plugin.Config.Bind("General", "DebugLog", false, "").Value);
            Assert.Equal(0.6f, Host.Plugin.Config.Bind("Mithrix", "FreezeDelay", 0f, "").Value);

            Assert.Equal(17, Regex.Matches(Host.LoadLog, "补丁已挂载").Count);
            int mounted = Harmony.GetAllPatchedMethods().Sum(method =>
            {
                var info = Harmony.GetPatchInfo(method);
                // The owner prefix leaves out patches from other owners.
                return info.Prefixes.Concat(info.Postfixes).Count(p => p.owner.StartsWith("com.obbenor.elvonia."));
            });
            Assert.Equal(17, mounted);
        }
    }
}
