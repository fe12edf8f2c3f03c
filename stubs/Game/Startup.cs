// Stand-in for the game's start-up: RoR2Application with onLoad, the [SystemInitializer] runner that
// boots the catalogs and the plug-ins' initializers in dependency order, the catalogs that the
// plug-ins read (bodies, survivors, skins, effects, network sounds), local users and the main menu.
// The content they list is built by Host.Game (Content.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using R2API.Utils;
using UnityEngine;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SystemInitializerAttribute : Attribute
    {
        public SystemInitializerAttribute(params Type[] dependencies)
        {
            this.dependencies = dependencies;
        }

        public Type[] dependencies { get; }
    }

    public sealed class RoR2Application : MonoBehaviour
    {
        public static Action onLoad;

        public static bool loadFinished { get; internal set; }

        /// <summary>
        /// Runs every [SystemInitializer] method of the game and of the loaded assemblies that reference
        /// it, each once its dependencies are
        /// done: the types its attribute names and the types injected for its own type. An
        /// IEnumerator result is driven to its end across frames before the next initializer starts.
        /// </summary>
        private IEnumerator Start()
        {
            var game = typeof(SystemInitializerAttribute).Assembly;
            var pending = AppDomain.CurrentDomain.GetAssemblies().Where(a => a == game || a.GetReferencedAssemblies().Any(r => r.Name == game.GetName().Name)).SelectMany(Types)
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<SystemInitializerAttribute>() != null).ToList();
            while (pending.Count > 0)
            {
                var next = pending.FirstOrDefault(m => Dependencies(m).All(type => pending.All(other => other.DeclaringType != type)));
                if (next == null) break;
                pending.Remove(next);
                if (next.Invoke(null, null) is IEnumerator routine) yield return routine;
            }
            loadFinished = true;
            onLoad?.Invoke();
        }

        private static IEnumerable<Type> Dependencies(MethodInfo method)
        {
            SystemInitializerInjector.injected.TryGetValue(method.DeclaringType, out var injected);
            return method.GetCustomAttribute<SystemInitializerAttribute>().dependencies.Concat(injected ?? new List<Type>());
        }

        private static Type[] Types(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException error)
            {
                return error.Types.Where(t => t != null).ToArray();
            }
        }
    }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> bodies = new List<GameObject>();
        internal static bool ready;

        public static GameObject FindBodyPrefab(string bodyName)
        {
            return ready ? bodies.FirstOrDefault(b => b.name == bodyName) : null;
        }

        [SystemInitializer]
        private static void Init()
        {
            ready = true;
        }
    }

    public sealed class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
    }

    public static class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();
        private static SurvivorDef[] published = new SurvivorDef[0];

        public static IEnumerable<SurvivorDef> allSurvivorDefs => published;

        public static SurvivorDef FindSurvivorDefFromBody(GameObject body)
        {
            return published.FirstOrDefault(s => s.bodyPrefab == body);
        }

        [SystemInitializer(typeof(BodyCatalog))]
        private static void Init()
        {
            published = survivors.ToArray();
        }
    }

    /// <summary>
    /// Reads every body's skin list once and bakes each skin, after the bodies and every initializer
    /// injected as its dependency.
    /// </summary>
    public static class SkinCatalog
    {
        [SystemInitializer(typeof(BodyCatalog))]
        private static IEnumerator Init()
        {
            var skins = new List<SkinDef>();
            foreach (var body in BodyCatalog.bodies)
            {
                var locator = body.GetComponent<ModelLocator>();
                if (locator) skins.AddRange(locator.modelTransform.GetComponent<ModelSkinController>().skins);
            }
            foreach (var skin in skins) if (skin.runtimeSkin == null) yield return skin.BakeAsync();
        }
    }

    public enum EffectIndex
    {
        Invalid = -1
    }

    public sealed class EffectDef
    {
        public GameObject prefab;
        public string spawnSoundEventName;
    }

    public static class EffectCatalog
    {
        internal static readonly List<EffectDef> effects = new List<EffectDef>();

        public static EffectDef GetEffectDef(EffectIndex effectIndex)
        {
            return (int)effectIndex >= 0 && (int)effectIndex < effects.Count ? effects[(int)effectIndex] : null;
        }

        internal static EffectIndex FindEffectIndexFromPrefab(GameObject prefab)
        {
            return (EffectIndex)effects.FindIndex(def => def.prefab == prefab);
        }
    }

    public enum NetworkSoundEventIndex
    {
        Invalid = -1
    }

    public static class NetworkSoundEventCatalog
    {
        internal static readonly List<string> events = new List<string>();

        public static uint GetAkIdFromNetworkSoundEventIndex(NetworkSoundEventIndex index)
        {
            return (int)index >= 0 && (int)index < events.Count ? AkSoundEngine.GetIDFromString(events[(int)index]) : 0;
        }
    }

    public sealed class LocalUser
    {
        public CharacterBody cachedBody;
    }

    public static class LocalUserManager
    {
        internal static readonly List<LocalUser> users = new List<LocalUser>();

        public static IReadOnlyList<LocalUser> readOnlyLocalUsersList => users;
    }
}

namespace RoR2.UI.MainMenu
{
    public sealed class MainMenuController : MonoBehaviour
    {
        public static event Action OnMainMenuInitialised;

        private void Start()
        {
            OnMainMenuInitialised?.Invoke();
        }
    }
}
