/*
 * Builds a separate copy of the built plug-ins for each test, loads it, can boot the game, and
 * tears everything down in Dispose. Console output is captured in a StringWriter for the whole
 * session, and tests search it through Log. Static helpers reach the Mercenary body and display
 * skin controllers, apply skins by name, read posted sounds and call non-public methods by
 * reflection. Game, Engine and the console are shared by the whole process, so the assembly
 * attribute turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Host;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One game session as the host runs it: the built plug-in folders copied to a temporary folder
    /// (where a test may change a file), loaded by the stand-in loader, the game booted.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        /// <summary>
        /// FindBuilt runs once, when the type is first used, and every session copies from that
        /// folder.
        /// </summary>
        internal static readonly string Built = FindBuilt();
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each session gets its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "merc-" + Guid.NewGuid().ToString("N"));

        public Session(Action<string> edit = null, bool deli = true, bool boot = true)
        {
            foreach (var file in Directory.GetFiles(Built, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to the build folder, so the copy has the same
                // layout.
                var target = Path.Combine(folder, Path.GetRelativePath(Built, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            if (!deli) Directory.Delete(Path.Combine(folder, "EclipsePlaytestMercenaryE7"), true);
            // The edit hook runs after copying and the optional deletion but before loading, so
            // its changes are what the loader reads.
            edit?.Invoke(folder);
            // Redirects the console before reset and load, so their output is in Log too.
            Console.SetOut(log);
            Game.Reset();
            Plugins = Loader.LoadPlugins(folder);
            if (!boot) return;
            Game.Boot();
            // Advances 70 frames so that frame-driven startup work has run before the test body
            // starts.
            Engine.Frames(70);
        }

        public List<BaseUnityPlugin> Plugins { get; }

        public string Log => log.ToString();

        /// <summary>
        /// Finds the body's skin controller through its ModelLocator model.
        /// </summary>
        public static ModelSkinController Body => Game.MercBody.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();

        /// <summary>
        /// The true argument includes inactive children; the result may be null, which tests check
        /// for.
        /// </summary>
        public static ModelSkinController Display => Game.MercDisplay.GetComponentInChildren<ModelSkinController>(true);

        public static CharacterBody Player(string skin)
        {
            var player = Game.SpawnPlayer();
            Apply(player, skin);
            return player;
        }

        public static void Apply(CharacterBody body, string skin)
        {
            var controller = body.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            // FindIndex gives -1 when no skin has that name.
            controller.ApplySkin(Array.FindIndex(controller.skins, s => s.name == skin));
            // One frame lets the skin change take effect before the caller goes on.
            Engine.Frame();
        }

        public static List<string> Posted(int from)
        {
            return AkSoundEngine.Log.Skip(from).Where(e => !e.Stopped).Select(e => e.Event).ToList();
        }

        public static object Call(Type type, string method, object target, params object[] args)
        {
            try
            {
                // Searches static and instance methods, public and non-public, so private helpers
                // can be called; static methods take a null target.
                return type.GetMethod(method, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
            }
            catch (TargetInvocationException error)
            {
                // Throws the inner exception, so tests see the method's own exception type instead
                // of the reflection wrapper.
                throw error.InnerException;
            }
        }

        public void Quit()
        {
            // Unity's bool check skips plug-ins already destroyed, and the frame after it lets the
            // deferred destroys run.
            foreach (var plugin in Plugins) if (plugin) Object.Destroy(plugin.gameObject);
            Engine.Frame();
        }

        public void Dispose()
        {
            // Quits before resetting the game and restores the console before deleting the copied
            // folder.
            Quit();
            Game.Reset();
            Console.SetOut(console);
            Directory.Delete(folder, true);
        }

        private static string FindBuilt()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "build", "plugins"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "build", "plugins");
        }
    }
}
