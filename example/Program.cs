/*
 * Loads every plug-in found under a folder, boots the game, then runs a fixed script of lobby skin
 * changes and combat actions, printing the sound events posted and what the visuals show after
 * each step. Mark and Sounds share logMark. Mark records the sound log's current length, and
 * Sounds lists only the entries added since then that were not stopped. Play snapshots the body
 * mesh before acting, so its last line can tell whether cloth motion changed it. The final Play
 * runs after the plug-in objects are destroyed.
 */
using System;
using System.IO;
using System.Linq;
using EntityStates;
using EntityStates.Merc;
using EntityStates.Merc.Weapon;
using Host;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Does the host's part: loads the plug-ins through the stand-in mod loader, boots the stand-in
    /// game, shows each outfit in the lobby, plays a short run with every skin, then quits, printing
    /// what happened.
    /// </summary>
    public static class Program
    {
        private static int logMark;

        public static int Main(string[] args)
        {
            // A first command-line argument names the plug-in folder; without one, PluginsFolder
            // searches upward from the program's directory.
            var folder = args.Length > 0 ? args[0] : PluginsFolder();
            Console.WriteLine("== load plug-ins from " + folder);
            Game.Reset();
            var plugins = Loader.LoadPlugins(folder);
            Console.WriteLine("== boot");
            Game.Boot();
            Engine.Frames(90);
            Game.MainMenu();
            var bodySkins = Game.MercBody.GetComponent<CharacterBody>().modelLocator.modelTransform.GetComponent<ModelSkinController>().skins;
            var displaySkins = Game.MercDisplay.GetComponentInChildren<ModelSkinController>(true).skins;
            Console.WriteLine("body skins: " + string.Join(", ", bodySkins.Select(Named)));
            Console.WriteLine("display skins: " + string.Join(", ", displaySkins.Select(Named)));

            Console.WriteLine("== lobby");
            var display = Game.SpawnDisplay().GetComponentInChildren<ModelSkinController>();
            // Starts at 1, so skin 0 is never applied in the lobby; with three display skins, only
            // skins 1 and 2 print a lobby line.
            for (int i = 1; i < display.skins.Length; i++)
            {
                // Marking before ApplySkin makes the printed list cover what the skin change and
                // the next five frames posted.
                Mark();
                display.ApplySkin(i);
                Engine.Frames(5);
                Console.WriteLine("lobby " + display.skins[i].name + ": " + Sounds());
            }

            Console.WriteLine("== run");
            var player = Game.SpawnPlayer();
            var enemy = Game.SpawnEnemy();
            var model = player.modelLocator.modelTransform;
            for (int i = 0; i < bodySkins.Length; i++)
            {
                model.GetComponent<ModelSkinController>().ApplySkin(i);
                Engine.Frames(3);
                Console.WriteLine("-- skin " + bodySkins[i].name);
                Play(player, enemy);
            }

            Console.WriteLine("== quit");
            foreach (var plugin in plugins) Object.Destroy(plugin.gameObject);
            Engine.Frame();
            Play(player, enemy);
            return 0;
        }

        private static void Play(CharacterBody player, CharacterBody enemy)
        {
            var model = player.modelLocator.modelTransform;
            var weapon = player.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            // The shown mesh and a copy of its vertices are taken before any action, since
            // Mesh.vertices returns a new array; the last line compares against both.
            var mesh = model.Find("MercMesh").GetComponent<SkinnedMeshRenderer>().sharedMesh;
            var rest = mesh.vertices;
            Mark();
            Util.PlaySound(model.GetComponent<FootstepHandler>().baseFootstepString, player.gameObject);
            Util.PlaySound(player.GetComponent<SfxLocator>().jumpSound, player.gameObject);
            weapon.SetState(new GroundLight2());
            var swing = player.transform.Find("MercSwordSlash(Clone)");
            Engine.Frame();
            var sparks = model.GetComponentsInChildren<ParticleSystem>().Sum(p => p.particleCount);
            var trail = model.GetComponentInChildren<TrailRenderer>();
            Console.WriteLine("  swing, step, jump: " + Sounds());
            Console.WriteLine("  sparks alive: " + sparks + "; sword trail emitting: " + (trail && trail.emitting));
            Console.WriteLine("  swing effect _TintColor: " + swing.GetComponentInChildren<MeshRenderer>().sharedMaterial.GetColor("_TintColor"));
            Engine.Frames(30);

            Mark();
            weapon.SetState(new ThrowEvisProjectile());
            Engine.Frames(40);
            Console.WriteLine("  evis throw until impact: " + Sounds());
            Mark();
            weapon.SetState(new FocusedAssaultPrep());
            var hologram = player.transform.Find("MercFocusedAssaultHologram(Clone)");
            Engine.Frame();
            Console.WriteLine("  focused assault hologram mesh: " + hologram.GetComponent<MeshFilter>().sharedMesh.name + "; " + Sounds());
            Engine.Frames(30);

            Mark();
            enemy.AddBuff(RoR2Content.Buffs.MercExpose);
            Engine.Frames(3);
            // mark is taken while the buff is on and read again after removal, so the second line
            // shows whether its _MainTex was switched back.
            var mark = enemy.GetComponentInChildren<TemporaryVisualEffect>().GetComponentInChildren<MeshRenderer>();
            Console.WriteLine("  expose _MainTex while the buff is on: " + mark.sharedMaterial.GetTexture("_MainTex").name + "; " + Sounds());
            enemy.RemoveBuff(RoR2Content.Buffs.MercExpose);
            Engine.Frames(2);
            Console.WriteLine("  expose _MainTex after: " + mark.sharedMaterial.GetTexture("_MainTex").name);
            var moved = model.Find("MercMesh").GetComponent<SkinnedMeshRenderer>().sharedMesh;
            // True when the renderer now shows another mesh or the vertices differ from the
            // snapshot; NativeClothMotion assigns its copy as sharedMesh, so the first test
            // already holds once it runs, before any vertex moves.
            Console.WriteLine("  cloth motion moved vertices: " + (moved != mesh || !moved.vertices.SequenceEqual(rest)));
        }

        private static string Named(SkinDef skin)
        {
            // A skin whose nameToken has registered text prints as its name followed by that text
            // in quotes; otherwise as the name alone.
            return R2API.LanguageAPI.Tokens.TryGetValue(skin.nameToken, out var text) ? skin.name + " \"" + text + "\"" : skin.name;
        }

        private static void Mark()
        {
            logMark = AkSoundEngine.Log.Count;
        }

        private static string Sounds()
        {
            // An event named Eclipse_Mercenary_Swing prints as "Eclipse_Mercenary_Swing (outfit)";
            // any other name gets " (native)".
            var posted = AkSoundEngine.Log.Skip(logMark).Where(e => !e.Stopped).Select(e => e.Event + (e.Event.StartsWith("Eclipse_Mercenary_") ? " (outfit)" : " (native)"));
            return string.Join(", ", posted);
        }

        private static string PluginsFolder()
        {
            // Walks from AppContext.BaseDirectory through each parent and returns the first
            // build/plugins folder that exists; if none exists, it returns the relative path
            // build/plugins, which resolves against the working directory.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var plugins = Path.Combine(dir.FullName, "build", "plugins");
                if (Directory.Exists(plugins)) return plugins;
            }
            return Path.Combine("build", "plugins");
        }
    }
}
