using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Eclipse.AdvancedSkins
{
    /// <summary>
    /// Receives an outfit's cues for visual effects, once a frame and on each cue.
    /// </summary>
    public interface ISkinCueEffectDriver
    {
        void Update();

        void Cue(string cue);
    }

    /// <summary>
    /// An outfit id and the factories of its audio router and effects driver, each given the model.
    /// </summary>
    public sealed class NativeSkinPresentationDefinition
    {
        public NativeSkinPresentationDefinition(string id, Func<GameObject, SkinAudioRouter> audio, Func<GameObject, ISkinCueEffectDriver> effects)
        {
            Id = id;
            Audio = audio;
            Effects = effects;
        }

        public string Id { get; }

        public Func<GameObject, SkinAudioRouter> Audio { get; }

        public Func<GameObject, ISkinCueEffectDriver> Effects { get; }
    }

    /// <summary>
    /// Follows the game's skin application: a model that takes a registered skin gets a presentation
    /// for that outfit, and loses it when it takes any other skin.
    /// </summary>
    public sealed class NativeSkinPresentationBridge : IDisposable
    {
        private readonly Dictionary<SkinDef, NativeSkinPresentationDefinition> definitions = new Dictionary<SkinDef, NativeSkinPresentationDefinition>();
        private readonly List<NativeSkinPresentation> made = new List<NativeSkinPresentation>();

        public NativeSkinPresentationBridge()
        {
            On.RoR2.ModelSkinController.ApplySkin += ApplySkin;
        }

        public void Register(SkinDef skin, NativeSkinPresentationDefinition definition)
        {
            definitions[skin] = definition;
        }

        public void Dispose()
        {
            On.RoR2.ModelSkinController.ApplySkin -= ApplySkin;
            foreach (var presentation in made)
            {
                if (!presentation) continue;
                presentation.Clear();
                UnityEngine.Object.Destroy(presentation);
            }
            made.Clear();
            definitions.Clear();
        }

        private void ApplySkin(On.RoR2.ModelSkinController.orig_ApplySkin orig, ModelSkinController self, int skinIndex)
        {
            orig(self, skinIndex);
            var skin = self.skins[skinIndex];
            var presentation = self.GetComponent<NativeSkinPresentation>();
            if (skin && definitions.TryGetValue(skin, out var definition))
            {
                if (!presentation)
                {
                    presentation = self.gameObject.AddComponent<NativeSkinPresentation>();
                    made.Add(presentation);
                }
                presentation.Show(definition);
            }
            else if (presentation)
            {
                presentation.Clear();
            }
        }
    }

    /// <summary>
    /// The outfit shown by one model: its id, its audio router and its effects driver.
    /// </summary>
    public sealed class NativeSkinPresentation : MonoBehaviour
    {
        private SkinAudioRouter router;
        private ISkinCueEffectDriver driver;

        public string Id { get; private set; }

        /// <summary>
        /// Plays the cue's sound and says whether one started.
        /// </summary>
        public bool TryCue(string cue)
        {
            return Id != null && router != null && router.Play(cue) != 0;
        }

        public void PlayEffect(string cue)
        {
            if (Id != null) driver?.Cue(cue);
        }

        /// <summary>
        /// A native sound mapped to a cue stays silent under the outfit, and the cue's playing id
        /// (0 when its cooldown or voice cap held it back) is returned instead.
        /// </summary>
        public NativeSoundDecision TryReplaceNative(string name)
        {
            if (Id == null || router == null || name == null || !router.Profile.NativeEventReplacements.TryGetValue(name, out var cue)) return NativeSoundDecision.Forward;
            return NativeSoundDecision.Suppress(router.Play(cue));
        }

        /// <summary>
        /// The id is set before the factories run, because the effects driver reads it; the router is
        /// made before the driver.
        /// </summary>
        internal void Show(NativeSkinPresentationDefinition definition)
        {
            Clear();
            Id = definition.Id;
            router = definition.Audio(gameObject);
            driver = definition.Effects(gameObject);
        }

        internal void Clear()
        {
            Id = null;
            router = null;
            (driver as IDisposable)?.Dispose();
            driver = null;
        }

        private void Update()
        {
            driver?.Update();
        }

        private void OnDestroy()
        {
            Clear();
        }
    }
}
