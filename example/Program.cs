// The start: the host's part, the mod loader loading the plugins and the game loading a scene,
// in the game folder as working directory. Its optional argument names the platform.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    public static void Main(string[] args)
    {
        Application.platform = Enum.Parse<RuntimePlatform>(args.Length > 0 ? args[0] : "OSXPlayer");
        // another mod's copy of Standard, alive before the plugins load
        new Shader("Standard", RuntimePlatform.WindowsPlayer);

        List<Type> pending = new[] { typeof(PlanBuildMac.Plugin).Assembly, typeof(BaseUnityPlugin).Assembly }
            .SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(BepInPlugin))).ToList();
        while (pending.Count > 0)
        {
            // a plugin loads once all it depends on has loaded
            Type type = pending.First(t => t.GetCustomAttributes<BepInDependency>()
                .All(d => Chainloader.PluginInfos.ContainsKey(d.DependencyGUID)));
            pending.Remove(type);
            BaseUnityPlugin plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
            Chainloader.PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Instance = plugin };
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        }

        // the game's own Standard, built for every platform, comes with the scene
        new Shader("Standard", Enum.GetValues<RuntimePlatform>());
        SceneManager.LoadScene("main");
        foreach (Material material in Resources.FindObjectsOfTypeAll<Material>())
        {
            Console.WriteLine("{0}: shader #{1}, render queue {2}", material.name, material.shader.GetInstanceID(), material.renderQueue);
        }
    }
}
