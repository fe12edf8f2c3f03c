/*
 * Tests how each Mercenary style looks and sounds: symbol textures and colour ramps, the bank
 * catalogue, native sound routing and replacement, material tints on effects and the expose mark,
 * and effect-owner lookup. Most tests open a Session and give a spawned player or display a named
 * skin. Then they act on the game and read back AkSoundEngine.Log, cut by Session.Posted from a
 * recorded count, or a renderer's sharedMaterial. Material tests compare references and use
 * Unity's false-when-destroyed check after a frame to see which copies were freed. Private members
 * of MercenaryNativeEffects are reached through Session.Call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Eclipse.AdvancedSkins;
using EntityStates.Merc.Weapon;
using Host;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using Valnetix.Mercenary;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// Style checks need no session; bank checks read straight from the built plug-in folder.
    /// </summary>
    public class StyleAndBankTests
    {
        [Fact]
        public void EightSymbolsGiveEightDifferentMarksOnAClearGround()
        {
            var masks = new List<string>();
            foreach (var style in MercenaryStyle.All)
            {
                var symbol = style.SymbolTexture;
                // The corner pixel must be fully transparent and a fixed interior pixel fully
                // opaque, giving a clear ground with a mark on it.
                Assert.Equal(0f, symbol.GetPixel(0, 0).a);
                Assert.Equal(1f, symbol.GetPixel(106, 102).a);
                var mask = new StringBuilder();
                // Thresholds alpha at .5 over all 128 x 128 pixels into a 16384-character string
                // per style.
                for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++) mask.Append(symbol.GetPixel(x, y).a > .5f ? '1' : '0');
                masks.Add(mask.ToString());
            }
            // Exactly eight different masks are required, so no two styles may share a symbol
            // shape.
            Assert.Equal(8, masks.Distinct().Count());
        }

        [Fact]
        public void RampFadesInToTheColourThenToWhite()
        {
            var style = MercenaryStyle.ForId("01-velvet-vendetta");
            var c = style.Color;
            // Ramp points: 0 is transparent black and .65 is the full colour. .325, halfway there,
            // is half the colour at half alpha; a red of .8 would give .4 with alpha .5. At 1 the
            // ramp has reached white.
            Near(new Color(0, 0, 0, 0), style.RampColor(0));
            Near(new Color(c.r / 2, c.g / 2, c.b / 2, .5f), style.RampColor(.325f));
            Near(c, style.RampColor(.65f));
            Near(Color.white, style.RampColor(1));
        }

        [Fact]
        public void LoadAndProfileTakeTheSameEightIdsAndLoadChecksTheIdFirst()
        {
            var audio = Path.Combine(Session.Built, "ValnetixMercenary", "audio");
            foreach (var style in MercenaryStyle.All)
            {
                Assert.NotNull(BankCatalog.Load(audio, style.Id));
                Assert.NotNull(BankCatalog.Profile(style.Id));
            }
            // Covers an unknown id, a wrong-case id and null. Load gets a folder that does not
            // exist, so its ArgumentException must come from the id check before any file access.
            foreach (var id in new[] { "09-unknown", "01-Velvet-Vendetta", null })
            {
                Assert.Throws<ArgumentException>(() => BankCatalog.Load("/no/such/folder", id));
                Assert.Throws<ArgumentException>(() => BankCatalog.Profile(id));
            }
        }

        [Fact]
        public void EveryCueNamesAnEventOfItsOwnBankWithTheSameGainAndDistances()
        {
            var audio = Path.Combine(Session.Built, "ValnetixMercenary", "audio");
            var banks = new HashSet<string>();
            foreach (var style in MercenaryStyle.All)
            {
                var bank = BankCatalog.Load(audio, style.Id);
                // HashSet.Add returns false on a repeat, so each style must load a bank with its
                // own name.
                Assert.True(banks.Add(bank.Name));
                foreach (var cue in BankCatalog.Profile(style.Id).Cues)
                {
                    // Each cue's dictionary key must equal the cue's own Id.
                    Assert.Equal(cue.Key, cue.Value.Id);
                    Assert.Equal(bank.Name, cue.Value.Asset.BankId);
                    // Events.Single requires exactly one event name per cue, and Assert.Single
                    // requires exactly one bank event with that name.
                    var declared = Assert.Single(bank.Events, e => e.Name == cue.Value.Asset.Events.Single());
                    // Compares gain and both distances in one tuple, so any single mismatch fails.
                    Assert.Equal((cue.Value.Gain, cue.Value.MinDistance, cue.Value.MaxDistance), (declared.Gain, declared.MinDistance, declared.MaxDistance));
                }
            }
        }

        private static void Near(Color expected, Color actual)
        {
            // Compares the four channels pairwise with the tolerance below instead of exact float
            // equality.
            Assert.Equal(new[] { expected.r, expected.g, expected.b, expected.a }, new[] { actual.r, actual.g, actual.b, actual.a }, new Close());
        }

        private sealed class Close : IEqualityComparer<float>
        {
            /// <summary>
            /// Floats closer than 0.001 count as equal.
            /// </summary>
            public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-3f;

            /// <summary>
            /// Returns the same hash for every value so that floats within the tolerance are never
            /// split apart by their hashes.
            /// </summary>
            public int GetHashCode(float f) => 0;
        }
    }

    public class SoundRoutingTests
    {
        [Fact]
        public void SurfaceHitsInMeleeAreReplacedAndUnmappedSoundsForwarded()
        {
            using (new Session())
            {
                var player = Session.Player("ValnetixMercenaryWhiteout");
                var box = Game.SpawnEnemy().GetComponentInChildren<HurtBox>().gameObject;
                // Records the log length so Posted returns only the events posted after this
                // point, leaving out stop records.
                int mark = AkSoundEngine.Log.Count;
                // The melee hit from the Whiteout player must post only that skin's hit event.
                new OverlapAttack { attacker = player.gameObject }.Fire();
                Assert.Equal(new[] { "Eclipse_Mercenary_Whiteout_hit" }, Session.Posted(mark));
                mark = AkSoundEngine.Log.Count;
                Util.PlaySound("Play_impact_flesh", box);
                uint id = Util.PlaySound(ThrowEvisProjectile.attackSoundString, player.gameObject);
                // A flesh impact on the enemy and the Evis throw sound are both forwarded
                // unchanged.
                Assert.Equal(new[] { "Play_impact_flesh", ThrowEvisProjectile.attackSoundString }, Session.Posted(mark));
                // The forwarded call returns the engine's own playing id, the one in the last log
                // entry.
                Assert.Equal(AkSoundEngine.Log.Last().PlayingId, id);
            }
        }

        [Fact]
        public void TheFirstMappingForANameWins()
        {
            var model = new GameObject("model");
            // The footstep string is set to the first slash sound, and jump and landing share one
            // name, so two sources compete for each key.
            model.AddComponent<FootstepHandler>().baseFootstepString = GroundLight2.slash1Sound;
            var sfx = model.AddComponent<SfxLocator>();
            sfx.jumpSound = sfx.landingSound = "Play_shared";
            var profile = new SkinSoundProfile();
            NativeMap.Populate(profile, model);
            // slash1Sound maps to swing, not to a footstep cue, and Play_shared maps to jump, not
            // landing, so a later mapping never overwrites an earlier one.
            Assert.Equal("swing", profile.NativeEventReplacements[GroundLight2.slash1Sound]);
            Assert.Equal("jump", profile.NativeEventReplacements["Play_shared"]);
            // This key is mapped to hit even though the model sets no sound with that name.
            Assert.Equal("hit", profile.NativeEventReplacements["MERCENARY_OWNED_IMPACT"]);
        }
    }

    public class AdvancedSkinsTests
    {
        [Fact]
        public void TheRouterHoldsRepeatsWithinTheCooldownAndStopsTheOldestVoice()
        {
            // The bank declares only Test_cue, with gain .5 and distances 1 and 10. The profile's
            // second cue, "missing", points to Test_missing, which the bank lacks. Both cues have
            // a .1 cooldown and at most two voices.
            var bank = new WwiseSkinBank("TestBank", new byte[1], "", "", "", new[] { new WwiseSkinEvent("Test_cue", .5f, 1, 10) });
            var profile = new SkinSoundProfile();
            foreach (var name in new[] { "cue", "missing" }) profile.Cues.Add(name, new SkinSound { Id = name, Anchor = "body", Asset = new WwiseEventSoundAsset { BankId = "TestBank", Events = new[] { "Test_" + name } }, Cooldown = .1f, MaxVoices = 2 });
            Transform anchor = new GameObject("anchor").transform;
            // The resolver lambda captures the local anchor variable, so setting anchor to null
            // later makes it return null.
            var router = new SkinAudioRouter(profile, new WwiseSkinSoundBackend(bank), key => anchor);
            uint first = router.Play("cue");
            Assert.NotEqual(0u, first);
            // The played event's volume is the event's declared gain.
            Assert.Equal(.5f, AkSoundEngine.Log.Last().Volume);
            // An immediate repeat returns 0 because it falls inside the cooldown.
            Assert.Equal(0u, router.Play("cue"));
            // The test relies on seven frames passing the .1 cooldown.
            Engine.Frames(7);
            uint second = router.Play("cue");
            Engine.Frames(7);
            // A third voice goes over MaxVoices of 2, so the first voice is stopped and the second
            // keeps playing.
            Assert.NotEqual(0u, router.Play("cue"));
            Assert.Contains(AkSoundEngine.Log, e => e.Stopped && e.PlayingId == first);
            Assert.DoesNotContain(AkSoundEngine.Log, e => e.Stopped && e.PlayingId == second);
            // Returns 0 because the bank has no event for this cue.
            Assert.Equal(0u, router.Play("missing"));
            anchor = null;
            Engine.Frames(7);
            // With the anchor now null, play returns 0 even though the cooldown has passed.
            Assert.Equal(0u, router.Play("cue"));
        }

        [Fact]
        public void NativeSoundsAreReplacedOnlyWhileTheModelWearsARegisteredSkin()
        {
            using (new Session())
            {
                var player = Session.Player("ValnetixMercenaryMantis");
                var model = player.modelLocator.modelTransform;
                var presentation = model.GetComponent<NativeSkinPresentation>();
                var played = presentation.TryReplaceNative(GroundLight2.slash1Sound);
                // The native slash sound is muted and the skin's cue plays in its place.
                Assert.True(played.SuppressNative);
                Assert.NotEqual(0u, played.PlayingId);
                var held = presentation.TryReplaceNative(GroundLight2.slash1Sound);
                Assert.True(held.SuppressNative);
                // An immediate repeat stays muted but plays nothing, because the replacement is
                // held by its cooldown.
                Assert.Equal(0u, held.PlayingId);
                // The Evis throw has no mapping, so the native sound is left alone.
                Assert.False(presentation.TryReplaceNative(ThrowEvisProjectile.attackSoundString).SuppressNative);
                var cosmetics = model.Find("MercenaryCosmetics_04-mantis");
                Session.Apply(player, "skinMercDefault");
                Engine.Frames(10);
                Assert.Null(presentation.Id);
                // After the default skin and ten frames, the cosmetics object is destroyed, the Id
                // is cleared and nothing is muted.
                Assert.False(cosmetics);
                Assert.False(presentation.TryReplaceNative(GroundLight2.slash1Sound).SuppressNative);
                Session.Apply(player, "ValnetixMercenaryWhiteout");
                // Going back to a registered skin reuses the same component and updates its Id.
                Assert.Same(presentation, model.GetComponent<NativeSkinPresentation>());
                Assert.Equal("02-whiteout", presentation.Id);
            }
        }
    }

    public class TintAndExposeTests
    {
        [Fact]
        public void TintIsAppliedOnceAndASecondOutfitReplacesTheFirst()
        {
            using (new Session())
            {
                var first = Owner("ValnetixMercenaryMantis");
                var second = Owner("ValnetixMercenaryWhiteout");
                var effect = Object.Instantiate(GroundLight2.swingEffectPrefab);
                var flash = effect.transform.Find("Flash").GetComponent<Renderer>();
                var original = flash.sharedMaterial;
                // Applying the tint twice for the same owner keeps the first copied material
                // instead of making another.
                MercenaryTint.Apply(effect, first);
                var tinted = flash.sharedMaterial;
                MercenaryTint.Apply(effect, first);
                Assert.Same(tinted, flash.sharedMaterial);
                MercenaryTint.Apply(effect, second);
                Engine.Frame();
                // After a frame the first tinted copy is destroyed, since Unity's Destroy takes
                // effect at the end of the frame.
                Assert.False(tinted);
                // The new copy's _TintColor is exactly the Whiteout style colour.
                Assert.Equal(MercenaryStyle.ForId("02-whiteout").Color, flash.sharedMaterial.GetColor("_TintColor"));
                effect.GetComponent<MercenaryTint>().Restore();
                Assert.Same(original, flash.sharedMaterial);
            }
        }

        [Fact]
        public void RestoringPutsBackOnlySlotsThatStillHoldTheCopies()
        {
            using (new Session())
            {
                var effect = Object.Instantiate(GroundLight2.swingEffectPrefab);
                var flash = effect.transform.Find("Flash").GetComponent<Renderer>();
                var trail = effect.GetComponentInChildren<TrailRenderer>();
                var original = flash.sharedMaterial;
                // Apply returns the MercenaryTint component whose Restore is called below.
                var tint = MercenaryTint.Apply(effect, Owner("ValnetixMercenaryMantis"));
                var copy = flash.sharedMaterial;
                var other = new Material(original);
                // Replacing the flash material by hand means that slot no longer holds the tint's
                // copy.
                flash.sharedMaterial = other;
                tint.Restore();
                Engine.Frame();
                // Restore leaves the hand-set material in place. The trail gets back the same
                // original as the flash, so the two shared one material, and the unused copy is
                // freed.
                Assert.Same(other, flash.sharedMaterial);
                Assert.Same(original, trail.sharedMaterial);
                Assert.False(copy);
            }
        }

        [Fact]
        public void ExposeMarkIsInstalledOnceReplacedByANewOutfitAndRestoredOnlyWhereItStands()
        {
            using (new Session())
            {
                var player = Session.Player("ValnetixMercenaryMantis");
                var enemy = Game.SpawnEnemy();
                enemy.AddBuff(RoR2Content.Buffs.MercExpose);
                // Two frames let the buff's visual effect appear so its renderer can be found.
                Engine.Frames(2);
                var mark = enemy.GetComponentInChildren<TemporaryVisualEffect>().GetComponentInChildren<Renderer>();
                var first = mark.sharedMaterial;
                // Updating with the same outfit keeps the installed material.
                MercenaryExpose.Update(enemy);
                Assert.Same(first, mark.sharedMaterial);
                Session.Apply(player, "ValnetixMercenaryWhiteout");
                Engine.Frame();
                Assert.False(first);
                var second = mark.sharedMaterial;
                // The replacement mark's main texture name carries the new style id.
                Assert.Equal("MercenaryExpose_02-whiteout", second.GetTexture("_MainTex").name);
                var other = new Material(second);
                mark.sharedMaterial = other;
                // RestoreAll leaves the hand-set material in place and frees the copy it no longer
                // uses.
                MercenaryExpose.RestoreAll();
                Engine.Frame();
                Assert.Same(other, mark.sharedMaterial);
                Assert.False(second);
            }
        }

        /// <summary>
        /// Spawns a display model, applies the named skin by its index and returns that model's
        /// presentation component.
        /// </summary>
        private static NativeSkinPresentation Owner(string skin)
        {
            var controller = Game.SpawnDisplay().GetComponentInChildren<ModelSkinController>();
            controller.ApplySkin(Array.FindIndex(controller.skins, s => s.name == skin));
            return controller.GetComponent<NativeSkinPresentation>();
        }
    }

    public class NativeEffectsTests
    {
        [Fact]
        public void PendingOwnersAreForgottenAfterHalfASecondAndAmbiguousOnesGiveNone()
        {
            using (new Session())
            {
                var first = Session.Player("ValnetixMercenaryMantis").modelLocator.modelTransform.GetComponent<NativeSkinPresentation>();
                var second = Session.Player("ValnetixMercenaryWhiteout").modelLocator.modelTransform.GetComponent<NativeSkinPresentation>();
                var index = (EffectIndex)1;
                var data = new EffectData { origin = new Vector3(1, 2, 3) };
                Remember(index, data, first);
                Assert.Same(first, Pending(index, data));
                // The test relies on 31 frames going past the half-second memory, after which the
                // remembered owner is gone.
                Engine.Frames(31);
                Assert.Null(Pending(index, data));
                Remember(index, data, first);
                // Two owners with origins 0.005 apart make the lookup at the first origin return
                // null instead of picking one.
                Remember(index, new EffectData { origin = new Vector3(1, 2, 3.005f) }, second);
                Assert.Null(Pending(index, data));
            }
        }

        [Fact]
        public void OnlyTheFirstMatchingSoundOfASpawnAsksForAReplacement()
        {
            using (new Session())
            {
                var player = Session.Player("ValnetixMercenaryMantis");
                // Puts the player's second state machine into GroundLight2, and twenty frames let
                // the state run before the effect spawns.
                player.GetComponents<EntityStateMachine>()[1].SetState(new GroundLight2());
                Engine.Frames(20);
                var returned = new List<uint>();
                // Runs the original Reset, then emits the sword impact sound twice from inside the
                // effect spawn.
                On.RoR2.EffectComponent.hook_Reset emit = (orig, self) =>
                {
                    orig(self);
                    for (int i = 0; i < 2; i++) returned.Add(PointSoundManager.EmitSoundLocal(new AkEventIdArg(AkSoundEngine.GetIDFromString("Play_merc_sword_impact")), Vector3.zero));
                };
                On.RoR2.EffectComponent.Reset += emit;
                int mark = AkSoundEngine.Log.Count;
                EffectManager.SpawnEffect(GroundLight2.hitEffectPrefab, new EffectData { rootObject = player.gameObject }, true);
                // The hook is removed right after the spawn, so it affects only this one effect.
                On.RoR2.EffectComponent.Reset -= emit;
                // Only one Mantis hit event is posted, although two matching sounds were emitted.
                Assert.Equal(new[] { "Eclipse_Mercenary_Mantis_hit" }, Session.Posted(mark));
                Assert.NotEqual(0u, returned[0]);
                // The second emit returns the first playing id, so it is absorbed without a new
                // post.
                Assert.Equal(returned[0], returned[1]);
            }
        }

        private static void Remember(EffectIndex index, EffectData data, NativeSkinPresentation owner)
        {
            // Reflection on a static private method, with a null target.
            Session.Call(typeof(MercenaryNativeEffects), "Remember", null, index, data, owner);
        }

        private static NativeSkinPresentation Pending(EffectIndex index, EffectData data)
        {
            return (NativeSkinPresentation)Session.Call(typeof(MercenaryNativeEffects), "PendingOwner", null, index, data);
        }
    }
}
