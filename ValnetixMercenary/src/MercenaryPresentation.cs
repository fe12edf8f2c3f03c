/*
 * Attaches per-skin audio and effect presentations to the MercBody skins and sends the game's
 * sound calls through them. A startup coroutine polls the body catalog and registers each styled
 * skin with the bridge, along with factories for an audio router and for effects. The sound hooks
 * pass each event name to Route, which may suppress the native sound, play a mapped cue, or
 * forward to the original call. The static Routes table, filled whenever an audio router is built,
 * links style ids to native event names. NativeMap builds those name-to-cue tables by reflection,
 * NativeRenderers picks skin renderers by hierarchy path, and StartupGuard runs a nested coroutine
 * under a deadline with a failure callback.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Eclipse.AdvancedSkins;
using RoR2;
using UnityEngine;

namespace Valnetix.Mercenary {
[BepInPlugin("valnetix.mercenary.presentation","Mercenary Skin Presentation","0.2.3")]
public sealed class MercenaryPresentation:BaseUnityPlugin{
 /// <summary>
 /// Holds skins whose registration failed as well as those that succeeded, so a skin whose bank
 /// load threw is not retried on later polling passes.
 /// </summary>
 readonly HashSet<SkinDef> registered=new HashSet<SkinDef>();
 /// <summary>
 /// Keyed by style id; a second skin with the same id makes Add throw, which the catch logs and
 /// then marks that skin as handled.
 /// </summary>
 readonly Dictionary<string,WwiseSkinBank> banks=new Dictionary<string,WwiseSkinBank>();
 NativeSkinPresentationBridge bridge;MercenaryNativeEffects nativeEffects;string assets;
 /// <summary>
 /// Outer key is the style id and inner key is a native event name, mapped to a cue name; it is
 /// static, so OnDestroy must clear it.
 /// </summary>
 internal static readonly Dictionary<string,Dictionary<string,string>> Routes=new Dictionary<string,Dictionary<string,string>>();
 /// <summary>
 /// Audio banks are read from an "audio" folder beside the plugin assembly. Each hook added here is
 /// removed in OnDestroy.
 /// </summary>
 void Awake(){assets=Path.Combine(Path.GetDirectoryName(Info.Location),"audio");bridge=new NativeSkinPresentationBridge();nativeEffects=new MercenaryNativeEffects();On.RoR2.Util.PlaySound_string_GameObject+=Sound;On.RoR2.Util.PlayAttackSpeedSound+=AttackSound;On.RoR2.Util.PlaySound_string_GameObject_string_float+=ParameterizedSound;On.RoR2.CharacterBody.UpdateAllTemporaryVisualEffects+=Expose;}
 IEnumerator Start(){
  // Runs at most 120 passes, one unscaled second apart, because the body prefab and its skins may
  // not exist yet when Start first runs.
  for(int attempt=0;attempt<120;attempt++){
   var prefab=BodyCatalog.FindBodyPrefab("MercBody");
   var locator=prefab?prefab.GetComponent<ModelLocator>():null;
   var controller=locator&&locator.modelTransform?locator.modelTransform.GetComponent<ModelSkinController>():null;
   if(controller){foreach(var skin in controller.skins){var style=MercenaryStyle.ForSkin(skin?skin.name:null);if(style!=null&&!registered.Contains(skin)){try{var bank=BankCatalog.Load(assets,style.Id);banks.Add(style.Id,bank);bridge.Register(skin,new NativeSkinPresentationDefinition(style.Id,model=>Audio(model,style,bank),model=>new MercenaryEffects(model,style)));registered.Add(skin);Logger.LogInfo("MERCENARY_PRESENTATION_REGISTERED "+style.Id);}catch(Exception error){Logger.LogError("MERCENARY_PRESENTATION_FAILED "+style.Id+" "+error);registered.Add(skin);}}}}
   // Stops early once eight banks have loaded, the same total the ready log reports against.
   if(banks.Count==8)break;
   yield return new WaitForSecondsRealtime(1f);
  }
  Logger.LogInfo("MERCENARY_PRESENTATION_READY "+banks.Count+"/8; native playback requires game validation");
 }
 /// <summary>
 /// The bridge calls this once per model; each call refills the profile from that model and
 /// overwrites the style's Routes entry with a copy of its replacement table. The anchor lambda
 /// yields null after the model is destroyed.
 /// </summary>
 static SkinAudioRouter Audio(GameObject model,MercenaryStyle style,WwiseSkinBank bank){
  var profile=BankCatalog.Profile(style.Id);NativeMap.Populate(profile,model);Routes[style.Id]=new Dictionary<string,string>(profile.NativeEventReplacements);return new SkinAudioRouter(profile,new WwiseSkinSoundBackend(bank),anchor=>model?model.transform:null);
 }
 /// <summary>
 /// First searches the object's parents; a sound played from the body rather than from the model
 /// falls back to the body's model transform.
 /// </summary>
 internal static NativeSkinPresentation Find(GameObject go){
  if(!go) return null;var found=go.GetComponentInParent<NativeSkinPresentation>();if(found)return found;
  var body=go.GetComponentInParent<CharacterBody>();return body&&body.modelLocator&&body.modelLocator.modelTransform?body.modelLocator.modelTransform.GetComponent<NativeSkinPresentation>():null;
 }
 /// <summary>
 /// The surface-hit check runs first, so it can suppress sounds even on objects with no skin
 /// presentation. With a presentation, a mapped cue is played as an effect, for example an Evis
 /// slash event mapped to "eviscerate". TryReplaceNative still makes the final decision. A null
 /// name is looked up as "", and any exception forwards to the native sound.
 /// </summary>
 static NativeSoundDecision Route(string name,GameObject go){
  var surface=MercenaryNativeEffects.SurfaceHit(name,go);if(surface.SuppressNative)return surface;
  var presentation=Find(go);if(!presentation||presentation.Id==null)return NativeSoundDecision.Forward;
  try{Dictionary<string,string> map;if(Routes.TryGetValue(presentation.Id,out map)){string cue;if(map.TryGetValue(name??"",out cue))presentation.PlayEffect(cue);}return presentation.TryReplaceNative(name);}
  catch(Exception e){Debug.LogError("MERCENARY_SOUND_FALLBACK "+e);return NativeSoundDecision.Forward;}
 }
 /// <summary>
 /// All three sound hooks share this pattern: when suppressed, they return the decision's playing
 /// id instead of calling the game.
 /// </summary>
 static uint Sound(On.RoR2.Util.orig_PlaySound_string_GameObject orig,string name,GameObject go){var d=Route(name,go);return d.SuppressNative?d.PlayingId:orig(name,go);}
 static uint ParameterizedSound(On.RoR2.Util.orig_PlaySound_string_GameObject_string_float orig,string name,GameObject go,string parameter,float value){var d=Route(name,go);return d.SuppressNative?d.PlayingId:orig(name,go,parameter,value);}
 static uint AttackSound(On.RoR2.Util.orig_PlayAttackSpeedSound orig,string name,GameObject go,float speed){var d=Route(name,go);return d.SuppressNative?d.PlayingId:orig(name,go,speed);}
 /// <summary>
 /// The game updates its own temporary effects first, then the Expose visuals are updated.
 /// </summary>
 static void Expose(On.RoR2.CharacterBody.orig_UpdateAllTemporaryVisualEffects orig,CharacterBody self){orig(self);MercenaryExpose.Update(self);}
 /// <summary>
 /// Routes is static and outlives this instance, so it is cleared here along with the banks after
 /// the hooks are removed.
 /// </summary>
 void OnDestroy(){On.RoR2.Util.PlaySound_string_GameObject-=Sound;On.RoR2.Util.PlayAttackSpeedSound-=AttackSound;On.RoR2.Util.PlaySound_string_GameObject_string_float-=ParameterizedSound;On.RoR2.CharacterBody.UpdateAllTemporaryVisualEffects-=Expose;MercenaryExpose.RestoreAll();nativeEffects?.Dispose();bridge?.Dispose();Routes.Clear();banks.Clear();}
}
static class NativeMap{
 /// <summary>
 /// The first mapping for a name wins, so earlier calls in Populate take precedence over later ones
 /// sharing a value. Null or empty names are ignored.
 /// </summary>
 static void Add(SkinSoundProfile p,string name,string cue){if(!string.IsNullOrEmpty(name)&&!p.NativeEventReplacements.ContainsKey(name))p.NativeEventReplacements.Add(name,cue);}
 /// <summary>
 /// Resolves the full type name across every loaded assembly and reads a static string field of any
 /// visibility. A missing type or field, or a field that is not a string, is skipped silently.
 /// </summary>
 static void Field(SkinSoundProfile p,string type,string field,string cue){Type t=null;foreach(var a in AppDomain.CurrentDomain.GetAssemblies()){t=a.GetType(type);if(t!=null)break;}var f=t!=null?t.GetField(field,BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static):null;if(f!=null&&f.FieldType==typeof(string))Add(p,(string)f.GetValue(null),cue);}
 internal static void Populate(SkinSoundProfile p,GameObject model){
  Add(p,"MERCENARY_OWNED_IMPACT","hit");
  Field(p,"EntityStates.Merc.Weapon.GroundLight2","slash1Sound","swing");Field(p,"EntityStates.Merc.Weapon.GroundLight2","slash3Sound","finisher");
  Field(p,"EntityStates.Merc.GroundLight","comboAttackSoundString","swing");Field(p,"EntityStates.Merc.GroundLight","finisherAttackSoundString","finisher");Field(p,"EntityStates.Merc.GroundLight","hitSoundString","hit");
  Field(p,"EntityStates.Merc.WhirlwindBase","attackSoundString","whirlwind");Field(p,"EntityStates.Merc.WhirlwindBase","hitSoundString","hit");
  Field(p,"EntityStates.Merc.Uppercut","attackSoundString","rising");Field(p,"EntityStates.Merc.Uppercut","hitSoundString","hit");
  Field(p,"EntityStates.Merc.Assaulter","beginSoundString","dash");Field(p,"EntityStates.Merc.PrepAssaulter2","enterSoundString","assault");Field(p,"EntityStates.Merc.EvisDash","beginSoundString","dash");
  Field(p,"EntityStates.Merc.Evis","slashSoundString","eviscerate");Field(p,"EntityStates.Merc.Evis","impactSoundString","hit");Field(p,"EntityStates.Merc.Evis","dashSoundString","dash");Field(p,"EntityStates.Merc.Evis","beginSoundString","eviscerate");Field(p,"EntityStates.Merc.Evis","endSoundString","eviscerate");
  Field(p,"EntityStates.Merc.Uppercut","enterSoundString","rising");
  Field(p,"EntityStates.Merc.Assaulter","endSoundString","dash");Field(p,"EntityStates.Merc.Assaulter2","endSoundString","assault");Field(p,"EntityStates.Merc.EvisDash","endSoundString","dash");
  var body=model.GetComponentInParent<CharacterBody>();
  // Prefers a locator anywhere under the body, including inactive children, and falls back to the
  // model's own component.
  var sfx=body?body.GetComponentInChildren<SfxLocator>(true):model.GetComponent<SfxLocator>();
  // Base and sprint footstep events both map to the "step" cue.
  foreach(var step in model.GetComponentsInChildren<FootstepHandler>(true)){Add(p,step.baseFootstepString,"step");Add(p,step.sprintFootstepOverrideString,"step");}
  if(sfx){
   Add(p,sfx.barkSound,"hurt");Add(p,sfx.jumpSound,"jump");Add(p,sfx.landingSound,"land");Add(p,sfx.deathSound,"death");Add(p,sfx.fallDamageSound,"hurt");
  }
 }
}

static partial class NativeRenderers{
 /// <summary>
 /// Entries are a model root name followed by the child path, compared ordinally.
 /// </summary>
 static readonly HashSet<string> NativePaths=new HashSet<string>(new []{"mdlLoader/PilotFemaleMesh","mdlLoader/LoaderMechMesh","mdlLoader/PilotFemaleFoldedOverJumpsuit","mdlFalseSon/FalseSon_Body","mdlFalseSon/FalseSon_Cloth","mdlFalseSon/L_FalseSon_Weapon","mdlSeeker/meshSeekerBody","mdlSeeker/meshSeekerCloth","mdlSeeker/meshSeekerGlass","mdlChef/meshChef","mdlChef/meshChefPizzaCutter","mdlChef/meshlChefCleaver","mdlChef/meshChefOven","mdlChef/meshChefIceBox","mdlCroco/CrocoMesh","mdlCroco/CrocoSpineMesh","mdlHuntress/HuntressMesh","mdlHuntress/BowMesh","mdlHuntress/HuntressScarfMesh","mdlHuntress (1)/HuntressMesh","mdlHuntress (1)/BowMesh","mdlHuntress (1)/HuntressScarfMesh","mdlMerc/MercMesh","mdlMerc/MercSwordMesh","mdlTreebot/TreebotBotMesh","mdlTreebot/TreebotRootMesh","mdlTreebot/TreebotLeafletMesh","mdlTreebot/TreebotFlowerMesh","mdlVoidSurvivor/mdlVoidSurvivorBody","mdlVoidSurvivor/mdlVoidSurvivorHead","mdlVoidSurvivor/mdlVoidSurvivorMetal","mdlVoidSurvivor/metalcollar.001","mdlBandit2/BanditArmature/ROOT/base/MainWeapon/BanditShotgunMesh","mdlBandit2/BanditArmature/SideWeapon/SideWeaponSpinner/BanditPistolMesh","mdlBandit2/Bandit2AccessoriesMesh"},StringComparer.Ordinal);
 public static T[] GetSkinRenderers<T>(this Component owner,bool inactive=false,SkinDefParams parameters=null) where T:Renderer{return GetSkinRenderers<T>(owner.gameObject,inactive,parameters);}
 /// <summary>
 /// Gathers renderers from the owner's hierarchy and two lookup sets: renderers named by the skin
 /// parameters and those in the model's base renderer infos. It then hands these to Select as
 /// predicates together with each renderer's path.
 /// </summary>
 public static T[] GetSkinRenderers<T>(this GameObject owner,bool inactive=false,SkinDefParams parameters=null) where T:Renderer{
  var renderers=owner.GetComponentsInChildren<T>(inactive);
  var model=owner.GetComponent<CharacterModel>()??owner.GetComponentInParent<CharacterModel>();
  var controller=owner.GetComponent<ModelSkinController>()??(model?model.GetComponent<ModelSkinController>():null);
  var skinRefs=new HashSet<Renderer>();
  var skinParams=parameters;
  // With no explicit parameters, the first skin's parameters stand in.
  if(!skinParams&&controller&&controller.skins!=null&&controller.skins.Length>0&&controller.skins[0])skinParams=controller.skins[0].skinDefParams;
  if(skinParams){
   if(skinParams.rendererInfos!=null)foreach(var info in skinParams.rendererInfos)if(info.renderer)skinRefs.Add(info.renderer);
   if(skinParams.meshReplacements!=null)foreach(var mesh in skinParams.meshReplacements)if(mesh.renderer)skinRefs.Add(mesh.renderer);
  }
  var modelRefs=new HashSet<Renderer>();
  if(model&&model.baseRendererInfos!=null)foreach(var info in model.baseRendererInfos)if(info.renderer)modelRefs.Add(info.renderer);
  return Select(renderers,x=>x.name,x=>skinRefs.Contains(x),x=>modelRefs.Contains(x),x=>Path(x.transform,owner.transform),x=>IsKnownNativePath(Path(x.transform,owner.transform)));
 }
 /// <summary>
 /// Strips a trailing "(Clone)" from the root segment, so "mdlMerc(Clone)/MercMesh" matches
 /// "mdlMerc/MercMesh". A path with no slash, such as a bare root, returns false.
 /// </summary>
 internal static bool IsKnownNativePath(string path){if(path==null)return false;var slash=path.IndexOf('/');if(slash<0)return false;var root=path.Substring(0,slash);if(root.EndsWith("(Clone)",StringComparison.Ordinal))root=root.Substring(0,root.Length-7);return NativePaths.Contains(root+path.Substring(slash));}
 /// <summary>
 /// Walks upward from t and stops after adding root, then reverses the list. If root is not an
 /// ancestor, the path runs to the scene root.
 /// </summary>
 static string Path(Transform t,Transform root){var s=new List<string>();for(var n=t;n;n=n.parent){s.Add(n.name);if(n==root)break;}s.Reverse();return string.Join("/",s);}
}
static class StartupGuard{
 /// <summary>
 /// Flattens nested iterators: a yielded IEnumerator is pushed and stepped inline, while any other
 /// value is yielded to Unity. The deadline is checked before every step, and failed receives at
 /// most one exception, the first recorded.
 /// </summary>
 internal static IEnumerator Run(Func<IEnumerator> create,Func<bool> expired,Action<Exception> failed){
  var stack=new Stack<IEnumerator>();Exception failure=null;
  try{stack.Push(create());}catch(Exception error){failure=error;}
  try{
   while(failure==null&&stack.Count>0){
    bool advanced=false;object next=null;
    try{
     if(expired())throw new TimeoutException("Mercenary native pack startup deadline exceeded.");
     var active=stack.Peek();advanced=active.MoveNext();
     // A finished iterator is popped and disposed so its finally blocks run before its parent
     // resumes.
     if(advanced)next=active.Current;else{(stack.Pop() as IDisposable)?.Dispose();}
    }catch(Exception error){failure=error;}
    if(failure!=null)break;
    if(advanced){
     var child=next as IEnumerator;if(child!=null)stack.Push(child);else yield return next;
    }
   }
  }finally{
   // Items still on the stack with no recorded failure mean the outer coroutine was stopped early,
   // and this is reported as a cancellation.
   if(stack.Count>0&&failure==null){failure=new OperationCanceledException("Mercenary native pack startup iterator was cancelled.");}
   // Disposes the remaining iterators from innermost to outermost. A disposal error is reported
   // only when nothing failed earlier.
   while(stack.Count>0){try{((IDisposable)stack.Pop())?.Dispose();}catch(Exception error){if(failure==null)failure=error;}}
   // Exceptions thrown by the callback are swallowed so cleanup always completes.
   if(failure!=null){try{failed(failure);}catch{}}
  }
 }
}
}
