/*
 * Replaces the mask materials of the Merc expose effect on a target with copies that use the
 * style's symbol, ramp and color, whenever the single local player's body shows a known style.
 * owned records, per renderer, the original and replacement material arrays, so that restoring can
 * put the originals back and destroy the copies. Update wraps Apply, and any exception logs once
 * and restores everything. A lifetime component added to the effect restores the renderers below
 * it when the effect is disabled or destroyed.
 */
using System; using System.Collections.Generic; using System.Reflection;
using Eclipse.AdvancedSkins; using RoR2; using UnityEngine;
namespace Valnetix.Mercenary { internal static class MercenaryExpose {
 /// <summary>
 /// A non-public field read by reflection. If it is not found this is null, and Apply then only
 /// does cleanup.
 /// </summary>
 static readonly FieldInfo field=typeof(CharacterBody).GetField("mercExposeEffectInstance",BindingFlags.Instance|BindingFlags.NonPublic);
 static readonly Dictionary<Renderer,Owned> owned=new Dictionary<Renderer,Owned>();sealed class Owned{internal Renderer Renderer;internal Material[] Original,Custom;internal string Id;}
 static bool warned;
 /// <summary>
 /// Restore writes back only the slots that still hold this code's copy, so a material another
 /// system set in the meantime is kept. RestoreBelow iterates over a copy of the keys because it
 /// removes entries, and it also drops renderers that were destroyed.
 /// </summary>
 static void Restore(Owned entry){if(entry.Renderer){var materials=entry.Renderer.sharedMaterials;bool changed=false;for(int i=0;i<materials.Length&&i<entry.Custom.Length;i++)if(materials[i]==entry.Custom[i]&&entry.Custom[i]!=entry.Original[i]){materials[i]=entry.Original[i];changed=true;}if(changed)entry.Renderer.sharedMaterials=materials;}for(int i=0;i<entry.Custom.Length;i++)if(entry.Custom[i]&&entry.Custom[i]!=entry.Original[i])UnityEngine.Object.Destroy(entry.Custom[i]);}internal static void RestoreBelow(GameObject root){foreach(Renderer r in new List<Renderer>(owned.Keys))if(!r||r.transform.IsChildOf(root.transform)){Restore(owned[r]);owned.Remove(r);}}
 internal static void RestoreAll(){foreach(Owned entry in owned.Values)Restore(entry);owned.Clear();}
 /// <summary>
 /// warned is static, so the fallback error is logged only once for the whole process, while every
 /// failure still restores all renderers.
 /// </summary>
 internal static void Update(CharacterBody target){try{Apply(target);}catch(Exception e){if(!warned){warned=true;Debug.LogError("MERCENARY_EXPOSE_FALLBACK "+e);}RestoreAll();}}
 /// <summary>
 /// Renderers that were destroyed or deactivated are released first. A style is looked up only when
 /// there is exactly one local user, and otherwise everything is restored. A renderer already owned
 /// with the same style is skipped, and one owned with another style is restored and done again.
 /// Only slots whose _MainTex is named "texMercExposedMask" are copied, and cloud keywords are
 /// turned off on the copy.
 /// </summary>
 static void Apply(CharacterBody target){foreach(Renderer r in new List<Renderer>(owned.Keys))if(!r||!r.gameObject.activeInHierarchy){Restore(owned[r]);owned.Remove(r);}var users=LocalUserManager.readOnlyLocalUsersList;NativeSkinPresentation owner=users.Count==1&&users[0].cachedBody?MercenaryPresentation.Find(users[0].cachedBody.gameObject):null;MercenaryStyle style=owner?MercenaryStyle.ForId(owner.Id):null;if(style==null){RestoreAll();return;}if(field==null||!target)return;var effect=field.GetValue(target) as TemporaryVisualEffect;if(!effect)return;if(effect.GetComponent<MercenaryExposeLifetime>()==null)effect.gameObject.AddComponent<MercenaryExposeLifetime>();bool installed=false;foreach(Renderer renderer in effect.GetComponentsInChildren<Renderer>(true)){Owned old;if(owned.TryGetValue(renderer,out old)){if(old.Id==style.Id)continue;Restore(old);owned.Remove(renderer);}var materials=renderer.sharedMaterials;var replaced=(Material[])materials.Clone();bool any=false;for(int i=0;i<materials.Length;i++){Material m=materials[i];if(!m||!m.HasProperty("_MainTex")||!m.GetTexture("_MainTex")||m.GetTexture("_MainTex").name!="texMercExposedMask")continue;Material n=new Material(m){name="MercenaryExpose_"+style.Id};n.SetTexture("_MainTex",style.SymbolTexture);n.SetTextureScale("_MainTex",Vector2.one);n.SetTextureOffset("_MainTex",Vector2.zero);n.DisableKeyword("USE_CLOUDS");n.DisableKeyword("CLOUDOFFSET");if(n.HasProperty("_RemapTex"))n.SetTexture("_RemapTex",style.Ramp);if(n.HasProperty("_TintColor"))n.SetColor("_TintColor",style.Color);replaced[i]=n;any=true;}
  if(any){renderer.sharedMaterials=replaced;owned.Add(renderer,new Owned{Renderer=renderer,Original=materials,Custom=replaced,Id=style.Id});installed=true;}}
 // The expose cue and effect play only when some renderer was newly replaced during this call and
 // the target has the expose buff, so an effect that is already styled does not trigger them
 // again.
 if(installed&&target.HasBuff(RoR2Content.Buffs.MercExpose)){owner.TryCue("expose");owner.PlayEffect("expose");}}} }
