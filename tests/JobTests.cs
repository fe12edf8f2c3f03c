/*
 * Runs the Mercenary outfit plug-ins inside a Session and checks what players can see and hear:
 * registration log lines, the skin lists on the body and the display, sound events replaced in
 * AkSoundEngine.Log, effect objects and materials, and what is put back on shutdown. Every test
 * opens its Session in a using block, so each one starts and ends on its own; some pass a lambda
 * that edits the files under the plug-in root before the session starts. Sounds are read by noting
 * the log length as a mark and taking Session.Posted(mark), the events posted after it.
 * Engine.Frame and Engine.Frames advance time, which drives the state machines and anything that
 * reacts a frame later.
 */
using System;
using System.IO;
using System.Linq;
using Eclipse.AdvancedSkins;
using EntityStates.Merc;
using EntityStates.Merc.Weapon;
using Host;
using RoR2;
using UnityEngine;
using Valnetix.Mercenary;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One test a job, through the plug-ins as the loader joins them.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Keeps MercenaryStyle.All's order, so the Assert.Equal checks below also require the
        /// outfits to sit in the skin lists in that order. Styles whose skin name lacks the prefix
        /// are left out.
        /// </summary>
        private static readonly string[] Native = MercenaryStyle.All.Select(s => s.SkinName).Where(n => n.StartsWith("ValnetixMercenary")).ToArray();

        [Fact]
        public void NativeOutfitPackAddsSevenOutfitsToBodyAndDisplay()
        {
            using (var session = new Session())
            {
                Assert.Contains("MERCENARY_NATIVE_SKINS_REGISTERED count=7", session.Log);
                // Where(Native.Contains) drops the other skins on the body, such as the default
                // one, and keeps the rest in list order before the sequences are compared.
                Assert.Equal(Native, Session.Body.skins.Select(s => s.name).Where(Native.Contains));
                Assert.Equal(Native, Session.Display.skins.Select(s => s.name).Where(Native.Contains));
                var player = Session.Player("ValnetixMercenaryMantis");
                // Applying the Mantis outfit must swap both the mesh and the material on the main
                // body renderer. The names are the outfit's own assets.
                var body = player.modelLocator.modelTransform.Find("MercMesh").GetComponent<SkinnedMeshRenderer>();
                Assert.Equal("ValnetixMercenaryMantis_Body", body.sharedMesh.name);
                Assert.Equal("ValnetixMercenaryMantis_Body_Material", body.sharedMaterial.name);
            }
        }

        [Fact]
        public void DeliDuelistIsAddedOnceOrFailsWithItsLog()
        {
            using (var session = new Session())
            {
                Assert.Contains("MERCENARY_E7_REGISTERED", session.Log);
                // A null instance calls the static InitializeSkin a second time. The returned
                // enumerator is stepped by hand with one engine frame per step, as a coroutine
                // would be.
                var again = (System.Collections.IEnumerator)Session.Call(typeof(EclipsePlaytestMercenaryE7.DeliDuelist), "InitializeSkin", null);
                while (again.MoveNext()) Engine.Frame();
                // Single proves the second run did not add a duplicate of the skin that the first
                // run already registered.
                Assert.Single(Session.Body.skins, s => s.name == "EclipsePlaytestMercenaryE7DeliDuelist");
                var player = Session.Player("EclipsePlaytestMercenaryE7DeliDuelist");
                Assert.Equal("EclipseMercenaryE7_sword", player.modelLocator.modelTransform.Find("MercSwordMesh").GetComponent<SkinnedMeshRenderer>().sharedMesh.name);
            }
            // Overwriting the sword mesh with three bytes makes it unreadable. The whole skin must
            // then fail with its own log line and stay off the body list, instead of being
            // registered without a sword.
            using (var session = new Session(root => File.WriteAllBytes(Path.Combine(root, "EclipsePlaytestMercenaryE7", "sword.meshbin"), new byte[] { 1, 2, 3 })))
            {
                Assert.Contains("MERCENARY_E7_REGISTRATION_FAILED", session.Log);
                Assert.DoesNotContain(Session.Body.skins, s => s.name == "EclipsePlaytestMercenaryE7DeliDuelist");
            }
        }

        [Fact]
        public void DisplayCopiesTheBodyListOnLoadAndOnTheMainMenu()
        {
            // Each skin plug-in alone: the native pack without the Deli Duelist, then the Deli Duelist
            // with the native pack disabled.
            foreach (var start in new Func<Session>[] { () => new Session(deli: false), () => new Session(root => File.Delete(Path.Combine(root, "ValnetixMercenary", "mercenary-native-assets.json"))) })
            {
                using (start())
                {
                    Assert.Equal(Session.Body.skins, Session.Display.skins);
                    // Appending a skin to the body after load makes the lists differ, so the
                    // equality after MainMenu shows that the copy runs again there.
                    Session.Body.skins = Session.Body.skins.Append(ScriptableObject.CreateInstance<SkinDef>()).ToArray();
                    Game.MainMenu();
                    Assert.Equal(Session.Body.skins, Session.Display.skins);
                    // Equal compares the elements only, so NotSame is what shows the display gets
                    // its own array and not a reference to the body's.
                    Assert.NotSame(Session.Body.skins, Session.Display.skins);
                }
            }
        }

        [Fact]
        public void EachOutfitIsRegisteredAndAMissingBankFailsOnlyItsOwn()
        {
            // Only the Mantis bank is deleted. Every other outfit must still log as registered, so
            // one missing bank cannot stop the rest.
            using (var session = new Session(root => File.Delete(Path.Combine(root, "ValnetixMercenary", "audio", "Eclipse_Mercenary_Mantis.bnk"))))
            {
                foreach (var style in MercenaryStyle.All.Where(s => s.Id != "04-mantis")) Assert.Contains("MERCENARY_PRESENTATION_REGISTERED " + style.Id, session.Log);
                Assert.Contains("MERCENARY_PRESENTATION_FAILED 04-mantis", session.Log);
                // The ready summary is only checked after 7260 frames. It counts 7 of 8, so the
                // failed outfit is counted but not ready.
                Engine.Frames(121 * 60);
                Assert.Contains("MERCENARY_PRESENTATION_READY 7/8", session.Log);
            }
        }

        [Fact]
        public void OutfitEventsReplaceMappedNativeSounds()
        {
            using (new Session())
            {
                var player = Session.Player("ValnetixMercenaryMantis");
                var enemy = Game.SpawnEnemy();
                int mark = AkSoundEngine.Log.Count;
                // The first three calls use the native event names. The outfit must post its own
                // events in their place, in the same order.
                uint swing = Util.PlayAttackSpeedSound(GroundLight2.slash1Sound, player.gameObject, 1);
                Util.PlaySound(player.GetComponent<SfxLocator>().jumpSound, player.gameObject);
                Util.PlaySound(player.modelLocator.modelTransform.GetComponent<FootstepHandler>().baseFootstepString, player.gameObject);
                Assert.Equal(new[] { "Eclipse_Mercenary_Mantis_swing", "Eclipse_Mercenary_Mantis_jump", "Eclipse_Mercenary_Mantis_step" }, Session.Posted(mark));
                // The playing id returned to the caller is the one from the replacement event.
                // Code that later stops the native sound therefore stops the replacement.
                Assert.Equal(AkSoundEngine.Log[mark].PlayingId, swing);
                // Replacement events are posted on the model's GameObject, not on the body object
                // that was passed in.
                Assert.Same(player.modelLocator.modelTransform.gameObject, AkSoundEngine.Log[mark].Target);
                mark = AkSoundEngine.Log.Count;
                // The enemy has no outfit, and the player has just gone back to the default skin.
                // Both must post the native event unchanged, so the mapping is per target and ends
                // with the outfit.
                Util.PlaySound(GroundLight2.slash1Sound, enemy.gameObject);
                Session.Apply(player, "skinMercDefault");
                Util.PlaySound(GroundLight2.slash1Sound, player.gameObject);
                Assert.Equal(new[] { GroundLight2.slash1Sound, GroundLight2.slash1Sound }, Session.Posted(mark));
            }
        }

        [Fact]
        public void EffectsFollowTheModelAndAreFreedWhenTheOutfitGoes()
        {
            using (new Session())
            {
                var player = Session.Player("ValnetixMercenaryWhiteout");
                var model = player.modelLocator.modelTransform;
                // The second EntityStateMachine on the body is used as the weapon machine in these
                // tests.
                var weapon = player.GetComponents<EntityStateMachine>()[1];
                Engine.Frame();
                // Posted(0) reads the whole log since the session began. The select event has to
                // appear within one frame of applying the outfit.
                Assert.Contains("Eclipse_Mercenary_Whiteout_select", Session.Posted(0));
                var sparks = model.Find("MercenaryCosmetics_02-whiteout").GetComponent<ParticleSystem>();
                var trail = sparks.GetComponentInChildren<TrailRenderer>();
                // Entering the slash and advancing one frame must start the sparks and the trail.
                // The trail must sit on the SwordLength.3 bone of the model, so it follows the
                // sword.
                weapon.SetState(new GroundLight2());
                Engine.Frame();
                Assert.True(sparks.particleCount > 0);
                Assert.True(trail.emitting);
                Assert.Equal(model.GetComponentsInChildren<Transform>().Single(t => t.name == "SwordLength.3").position, trail.transform.position);
                Engine.Frames(30);
                // After 30 more frames the slash is expected to be over, and the trail must have
                // stopped emitting.
                Assert.False(trail.emitting);
                int mark = AkSoundEngine.Log.Count;
                weapon.SetState(new ThrowEvisProjectile());
                // The evis throw gets 20 frames before the assault wind-up starts. Both outfit
                // events are looked for in the log after the mark.
                Engine.Frames(20);
                weapon.SetState(new FocusedAssaultPrep());
                Engine.Frame();
                Assert.Contains("Eclipse_Mercenary_Whiteout_projectile", Session.Posted(mark));
                Assert.Contains("Eclipse_Mercenary_Whiteout_assault", Session.Posted(mark));
                var cloth = model.Find("MercMesh").GetComponent<SkinnedMeshRenderer>();
                // sharedMesh.vertices is read again after three frames, and the arrays must
                // differ, so the outfit is deforming the cloth mesh over time.
                var before = cloth.sharedMesh.vertices;
                Engine.Frames(3);
                Assert.NotEqual(before, cloth.sharedMesh.vertices);
                Session.Apply(player, "skinMercDefault");
                // Going back to the default skin must remove the cosmetics object and restore the
                // native mesh by name.
                Assert.Null(model.Find("MercenaryCosmetics_02-whiteout"));
                Assert.Equal("meshMerc", cloth.sharedMesh.name);
                var bare = Game.SpawnPlayer();
                // MercenaryEffects is built by hand on a player that has no outfit, and Update is
                // called directly. This checks that a weapon state alone makes it emit particles,
                // with nothing else driving it.
                var effects = new MercenaryEffects(bare.modelLocator.modelTransform.gameObject, MercenaryStyle.ForId("02-whiteout"));
                bare.GetComponents<EntityStateMachine>()[1].SetState(new ThrowEvisProjectile());
                effects.Update();
                Assert.True(bare.modelLocator.modelTransform.GetComponentInChildren<ParticleSystem>().particleCount > 0);
                effects.Dispose();
            }
        }

        [Fact]
        public void ExposeMarkShowsTheLocalOutfitUntilTheEffectEndsOrTheOutfitChanges()
        {
            using (new Session())
            {
                var player = Session.Player("ValnetixMercenarySilkCircuit");
                var enemy = Game.SpawnEnemy();
                var style = MercenaryStyle.ForId("03-silk-circuit");
                enemy.AddBuff(RoR2Content.Buffs.MercExpose);
                // The expose mark is looked for two frames after the buff is added.
                Engine.Frames(2);
                var mark = enemy.GetComponentInChildren<TemporaryVisualEffect>().GetComponentInChildren<Renderer>();
                var custom = mark.sharedMaterial;
                Assert.Equal("MercenaryExpose_03-silk-circuit", custom.GetTexture("_MainTex").name);
                Assert.Same(style.Ramp, custom.GetTexture("_RemapTex"));
                Assert.Equal(style.Color, custom.GetColor("_TintColor"));
                // The custom mark's material takes the outfit's texture, ramp and colour, and has
                // both cloud keywords off.
                Assert.False(custom.IsKeywordEnabled("USE_CLOUDS") || custom.IsKeywordEnabled("CLOUDOFFSET"));
                Assert.Contains("Eclipse_Mercenary_SilkCircuit_expose", Session.Posted(0));
                Session.Apply(player, "skinMercDefault");
                Assert.Equal("texMercExposedMask", mark.sharedMaterial.GetTexture("_MainTex").name);
                // A destroyed Unity object compares as false. So the outfit's material must be
                // destroyed when the outfit changes, not just swapped out.
                Assert.False(custom);
                Session.Apply(player, "ValnetixMercenarySilkCircuit");
                // Reapplying the outfit while the buff is still on must put the custom mark back
                // on the same renderer.
                Assert.Equal("MercenaryExpose_03-silk-circuit", mark.sharedMaterial.GetTexture("_MainTex").name);
                enemy.RemoveBuff(RoR2Content.Buffs.MercExpose);
                Engine.Frames(2);
                // After the buff is removed and two frames pass, the renderer shows the native
                // mask again.
                Assert.Equal("texMercExposedMask", mark.sharedMaterial.GetTexture("_MainTex").name);
            }
        }

        [Fact]
        public void NativeEffectsTakeTheOutfitColourAndHitSound()
        {
            using (new Session())
            {
                var player = Session.Player("ValnetixMercenaryLivingCactus");
                // The spawned enemy gives the slash something to hit. The expected events are the
                // outfit's swing followed by its hit.
                Game.SpawnEnemy();
                var style = MercenaryStyle.ForId("05-living-cactus");
                int mark = AkSoundEngine.Log.Count;
                player.GetComponents<EntityStateMachine>()[1].SetState(new GroundLight2());
                // The slash effect is found as a clone under the player's transform. Its flash
                // material, light and particle start colour must all carry the outfit's colour,
                // and the flash must use the outfit's ramp.
                var swing = player.transform.Find("MercSwordSlash(Clone)");
                var flash = swing.Find("Flash").GetComponent<Renderer>().sharedMaterial;
                Assert.Equal(style.Color, flash.GetColor("_TintColor"));
                Assert.Same(style.Ramp, flash.GetTexture("_RemapTex"));
                Assert.Equal(style.Color, swing.GetComponentInChildren<Light>().color);
                Assert.Equal(style.Color, swing.GetComponentInChildren<ParticleSystem>().main.startColor.color);
                Assert.Equal(new[] { "Eclipse_Mercenary_LivingCactus_swing", "Eclipse_Mercenary_LivingCactus_hit" }, Session.Posted(mark));
                Session.Apply(player, "skinMercDefault");
                // Switching to the default skin restores the native tint on the same effect and
                // destroys the outfit's flash material.
                Assert.Equal(new Color(.5f, .8f, 1f), swing.Find("Flash").GetComponent<Renderer>().sharedMaterial.GetColor("_TintColor"));
                Assert.False(flash);
            }
        }

        [Fact]
        public void ShutdownPutsBackNativeSoundsAndMaterials()
        {
            using (var session = new Session())
            {
                var player = Session.Player("ValnetixMercenaryPaperDuelist");
                var enemy = Game.SpawnEnemy();
                player.GetComponents<EntityStateMachine>()[1].SetState(new GroundLight2());
                enemy.AddBuff(RoR2Content.Buffs.MercExpose);
                Engine.Frames(2);
                var flash = player.transform.Find("MercSwordSlash(Clone)/Flash").GetComponent<Renderer>();
                var mark = enemy.GetComponentInChildren<TemporaryVisualEffect>().GetComponentInChildren<Renderer>();
                // After Quit and one frame, the effect and the mark that already exist must show
                // native values again. The presentation component must also be gone from the
                // model.
                session.Quit();
                Engine.Frame();
                Assert.Equal(new Color(.5f, .8f, 1f), flash.sharedMaterial.GetColor("_TintColor"));
                Assert.Equal("texMercExposedMask", mark.sharedMaterial.GetTexture("_MainTex").name);
                Assert.Null(player.modelLocator.modelTransform.GetComponent<NativeSkinPresentation>());
                int sounds = AkSoundEngine.Log.Count;
                // With the plug-ins shut down, the native swing event must pass through unchanged.
                Util.PlayAttackSpeedSound(GroundLight2.slash1Sound, player.gameObject, 1);
                Assert.Equal(new[] { GroundLight2.slash1Sound }, Session.Posted(sounds));
                var display = Session.Display.skins;
                Session.Body.skins = Session.Body.skins.Take(1).ToArray();
                Game.MainMenu();
                // Shrinking the body list and going to the main menu must leave the display's
                // array as it was, so the copying stops after shutdown.
                Assert.Same(display, Session.Display.skins);
            }
        }
    }
}
