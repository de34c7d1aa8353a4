/*
 * Checks that loading the plug-in writes the default settings into its config file and that
 * Harmony applied each of its Prefix and Postfix methods. For every type in the plug-in's
 * assembly, the Harmony attributes on the class and on each such method are merged into one
 * target. That target is then looked up, and it must list the method among its prefixes and
 * postfixes.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using CalvoTo;
using HarmonyLib;
using Xunit;

public class StartTests {
    [Fact]
    public void LoadingBindsTheSettingsInTheConfigFileAndAppliesEveryPatch() {
        TestWorld.Start();
        string config = File.ReadAllText(Path.Combine(TestWorld.ConfigPath, "Lorbeto.Skyla.cfg"));
        Assert.Contains("TotalPlayerAreaLimit = 9600", config);
        Assert.Contains("WardMaxRadius = 32", config);
        Assert.Contains("PowerUpTime = 3600", config);

        int checkedPatches = 0;
        foreach (System.Type type in AccessTools.GetTypesFromAssembly(typeof(Mod).Assembly)) {
            var classInfo = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(type));
            foreach (MethodInfo patch in type.GetMethods(AccessTools.all).Where(m => m.Name == "Prefix" || m.Name == "Postfix")) {
                var info = classInfo.Merge(HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromMethod(patch)));
                if (info.declaringType == null)
                    continue;
                MethodBase original = AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
                Patches patches = Harmony.GetPatchInfo(original);
                Assert.Contains(patches.Prefixes.Concat(patches.Postfixes), p => p.PatchMethod == patch);
                checkedPatches++;
            }
        }
        // Adding or removing a patch changes this count.
        Assert.Equal(57, checkedPatches);
    }
}
