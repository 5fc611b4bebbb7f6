/*
 * On macOS only, the plugin points PlanBuild's blueprint search and save settings at one
 * configurable absolute folder, copies the blueprints found at PlanBuild's relative save path into
 * it, then asks PlanBuild to reload through a static method found by reflection. It also moves the
 * materials named in BundleMaterials onto a built-in Standard shader that is shown to draw. Awake
 * records the shaders those materials carry at startup in modCopies, so later passes can tell
 * unswapped materials from swapped ones. FixMaterials runs once and then on every scene load, and
 * Works caches each shader's verdict and reuses one small render target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PlanBuildMac
{
    [BepInPlugin(Guid, "PlanBuild Mac", Version)]
    [BepInDependency(PlanBuildGuid)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "PlanBuild-Mac";
        public const string Version = "1.0.0";

        private const string PlanBuildGuid = "marcopogo.PlanBuild";

        internal static ManualLogSource Log;

        /// <summary>
        /// names are matched exactly against Material.name, so any loaded material with one of
        /// these names is treated as one to fix
        /// </summary>
        private static readonly string[] BundleMaterials = { "RuneMaterial", "BlueprintSnapIconMaterial" };
        /// <summary>
        /// shaders those materials had at Awake: a material still on one of them is unfixed, and
        /// none of them may be picked as the replacement
        /// </summary>
        private static readonly HashSet<Shader> modCopies = new HashSet<Shader>();
        /// <summary>
        /// verdict from Works per shader, so a shader checked once is not drawn again
        /// </summary>
        private static readonly Dictionary<Shader, bool> tested = new Dictionary<Shader, bool>();
        /// <summary>
        /// made on the first Works call and kept from then on
        /// </summary>
        private static RenderTexture probeTarget;
        private static Texture2D probePixels;

        private void Awake()
        {
            Log = Logger;

            // on other platforms nothing is bound, hooked or changed
            if (Application.platform != RuntimePlatform.OSXPlayer)
            {
                Log.LogInfo("Not on macOS, so PlanBuild needs no fix here: staying idle");
                return;
            }

            string folder = Config.Bind("General", "Blueprint folder",
                System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "Documents", "Valheim Blueprints"),
                "Where PlanBuild saves and looks for blueprints on Mac. Keep it outside the BepInEx folder: PlanBuild cuts the BepInEx path off the files it finds there and then can't open them").Value;

            // a failure here is only logged, so the material fix below still runs
            try
            {
                FixFolders(folder);
            }
            catch (Exception ex)
            {
                Log.LogError("Could not set PlanBuild's blueprint folder: " + ex);
            }

            // remember the shaders the mod's own materials come with
            foreach (Material material in BlueprintMaterials())
            {
                modCopies.Add(material.shader);
            }

            FixMaterials();
            // each scene load retries, because a working Standard shader may not be loaded yet;
            // once no material is left on a modCopies shader the pass returns early
            SceneManager.sceneLoaded += delegate { FixMaterials(); };
        }

        private static void FixFolders(string folder)
        {
            // the indexer throws if PlanBuild is not loaded, and Awake catches that
            BaseUnityPlugin planBuild = Chainloader.PluginInfos[PlanBuildGuid].Instance;
            ConfigEntry<string> search, save;
            if (!planBuild.Config.TryGetEntry("Directories", "Search directory", out search) ||
                !planBuild.Config.TryGetEntry("Directories", "Save directory", out save))
            {
                Log.LogWarning("PlanBuild changed: its blueprint folder settings are gone, leaving it as it is");
                return;
            }

            // one relative path is enough to redo the whole move, so both folders end up the same
            if (System.IO.Path.IsPathRooted(search.Value) && System.IO.Path.IsPathRooted(save.Value))
            {
                Log.LogInfo("PlanBuild already uses full paths (" + search.Value + "), leaving them as they are");
                return;
            }

            System.IO.Directory.CreateDirectory(folder);

            // a relative value resolves against the process's working directory
            string shipped = System.IO.Path.GetFullPath(save.Value);
            // only top-level files are copied, and a file already in the folder is never
            // overwritten, so edited copies survive a later run
            if (!System.IO.Path.IsPathRooted(save.Value) && System.IO.Directory.Exists(shipped))
            {
                // the blueprints that come with it
                foreach (string file in System.IO.Directory.GetFiles(shipped))
                {
                    string copy = System.IO.Path.Combine(folder, System.IO.Path.GetFileName(file));
                    if (!System.IO.File.Exists(copy))
                    {
                        System.IO.File.Copy(file, copy);
                        Log.LogInfo("Copied " + System.IO.Path.GetFileName(file) + " out of the app to " + folder);
                    }
                }
            }

            // both settings point to one folder, so what PlanBuild saves is also what it finds
            search.Value = folder;
            save.Value = folder;
            Log.LogInfo("Blueprint folder: " + folder);

            // found by name, public or not; it is called with no arguments
            MethodInfo reload = planBuild.GetType().Assembly
                .GetType("PlanBuild.Blueprints.BlueprintSync")
                ?.GetMethod("GetLocalBlueprints", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (reload == null)
            {
                Log.LogWarning("PlanBuild changed: blueprints load on its Refresh button or the next start");
                return;
            }
            reload.Invoke(null, null);
        }

        // the plan piece materials: on Mac they show up pink
        private static void FixMaterials()
        {
            try
            {
                // materials already moved to another shader drop out here, so a repeat pass does
                // nothing to them
                List<Material> broken = BlueprintMaterials().Where(m => modCopies.Contains(m.shader)).ToList();
                if (broken.Count == 0)
                {
                    return;
                }

                // a Standard shader from the mod itself is excluded despite the same name;
                // candidates are drawn in order and the first that passes wins
                Shader standard = Resources.FindObjectsOfTypeAll<Shader>()
                    .Where(s => s.name == "Standard" && s.isSupported && !modCopies.Contains(s))
                    .FirstOrDefault(Works);
                if (standard == null)
                {
                    return; // nothing that draws yet: the next scene tries again
                }
                foreach (Material material in broken)
                {
                    // the queue is kept across the shader change, so the material draws in the
                    // same order as before
                    int queue = material.renderQueue;
                    Shader pink = material.shader;
                    material.shader = standard;
                    material.renderQueue = queue;
                    Log.LogInfo(string.Format("Material {0} #{1}: Standard #{2} -> Standard #{3}",
                        material.name, material.GetInstanceID(), pink.GetInstanceID(), standard.GetInstanceID()));
                }
            }
            catch (Exception ex)
            {
                // caught so a failure can't escape Awake or the sceneLoaded handler
                Log.LogError(ex);
            }
        }

        // a shader can't be checked by itself, but what it draws can: unity's own white texture drawn
        // through it comes out pink if it doesn't work here
        private static bool Works(Shader shader)
        {
            bool result;
            if (tested.TryGetValue(shader, out result))
            {
                return result;
            }

            if (probeTarget == null)
            {
                // 4x4 with a depth buffer; the pixel read at (2,2) lies inside it
                probeTarget = new RenderTexture(4, 4, 24, RenderTextureFormat.ARGB32);
                probePixels = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            }

            Material material = new Material(shader);
            // the game's active target is put back in finally, whatever happens
            RenderTexture old = RenderTexture.active;
            try
            {
                if (material.passCount == 0)
                {
                    return tested[shader] = false; // no pass to draw with
                }
                RenderTexture.active = probeTarget;
                GL.Clear(true, true, Color.clear);
                // white is drawn through pass 0 of the shader under test
                Graphics.Blit(Texture2D.whiteTexture, probeTarget, material, 0);
                // ReadPixels reads from the active render texture, so it is set again just before
                RenderTexture.active = probeTarget;
                probePixels.ReadPixels(new Rect(0, 0, 4, 4), 0, 0, false);
                Color pixel = probePixels.GetPixel(2, 2);
                // pink means red and blue above 0.9 with green below 0.1: (1,0,1) fails, while
                // white (1,1,1) passes because green is 1
                result = !(pixel.r > 0.9f && pixel.g < 0.1f && pixel.b > 0.9f);
                if (!result)
                {
                    Log.LogInfo(string.Format("Standard #{0} from another mod draws pink here, skipping it", shader.GetInstanceID()));
                }
                return tested[shader] = result;
            }
            finally
            {
                RenderTexture.active = old;
                // only the verdict is kept, not the material made for the test
                Destroy(material);
            }
        }

        private static Material[] BlueprintMaterials()
        {
            // materials without a shader are skipped, so the callers can read m.shader without a
            // null check
            return Resources.FindObjectsOfTypeAll<Material>().Where(m =>
                m.shader != null && BundleMaterials.Contains(m.name)).ToArray();
        }
    }
}
