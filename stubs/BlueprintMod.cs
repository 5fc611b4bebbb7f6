// Stand-in for the blueprint mod that the plugin fixes: its folder settings, its loading of local
// blueprints and its two materials on a bundled Standard shader built for Windows alone.
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace PlanBuild.Blueprints
{
    [BepInPlugin("marcopogo.PlanBuild", "Blueprint mod", "1.0.0")]
    public class BlueprintMod : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<string> SearchDirectory;

        private void Awake()
        {
            Log = Logger;
            SearchDirectory = Config.Bind("Directories", "Search directory", "blueprints", "Where blueprints are looked for");
            Config.Bind("Directories", "Save directory", "blueprints", "Where blueprints are saved");

            Shader bundled = new Shader("Standard", RuntimePlatform.WindowsPlayer);
            new Material(bundled) { name = "RuneMaterial", renderQueue = 3000 };
            new Material(bundled) { name = "BlueprintSnapIconMaterial", renderQueue = 3100 };

            BlueprintSync.GetLocalBlueprints();
        }
    }

    internal static class BlueprintSync
    {
        // one file a blueprint
        internal static void GetLocalBlueprints()
        {
            string folder = BlueprintMod.SearchDirectory.Value;
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.blueprint") : new string[0];
            BlueprintMod.Log.LogInfo("Loaded " + files.Length + " blueprints from " + folder);
        }
    }
}
