/*
 * Builds and runs the cosmetic effects of one Mercenary style on one model. The constructor makes
 * a child root that holds a world-space spark particle system and a sword trail, each with a
 * material made from the style's texture and color, and then tries to attach cloth. Update moves
 * the cloth forward, attempts a one-time "select" cue, keeps the trail on the sword bone and turns
 * state-machine state changes into cues. Cue emits sparks and is throttled per cue name, and
 * Dispose tears everything down once.
 */
using System; using System.Collections.Generic;
using Eclipse.AdvancedSkins; using RoR2; using UnityEngine;
using Object=UnityEngine.Object;
namespace Valnetix.Mercenary {
 internal sealed class MercenaryEffects:ISkinCueEffectDriver,IDisposable {
 readonly GameObject model,root;readonly MercenaryStyle style;readonly NativeSkinPresentation presentation;
 readonly CharacterBody body;readonly ParticleSystem sparks;readonly Material material,trailMaterial;readonly TrailRenderer trail;
 /// <summary>
 /// gates holds the unscaled time each cue name last fired, so repeats are dropped. states holds
 /// the last state type seen per machine, so a cue fires only on a change of state.
 /// </summary>
 readonly Dictionary<string,float> gates=new Dictionary<string,float>();readonly Dictionary<EntityStateMachine,Type> states=new Dictionary<EntityStateMachine,Type>();
 /// <summary>
 /// trailUntil is the unscaled time until which the trail emits. selectUntil is the deadline for
 /// the select cue to be accepted.
 /// </summary>
 readonly EntityStateMachine[] machines;NativeClothMotion cloth;float trailUntil,selectUntil;bool selected,disposed;
 /// <summary>
 /// Without a parent CharacterBody, machines is empty, so no state cues fire, and Cue places sparks
 /// at the model's position.
 /// </summary>
 internal MercenaryEffects(GameObject model,MercenaryStyle style){this.model=model;this.style=style;presentation=model.GetComponent<NativeSkinPresentation>();body=model.GetComponentInParent<CharacterBody>();machines=body?body.GetComponents<EntityStateMachine>():new EntityStateMachine[0];
 // The shader check throws before any object is created, so a failure here leaves nothing to clean
 // up.
 Shader shader=Shader.Find("Sprites/Default");if(!shader)throw new InvalidOperationException("Cosmetic sprite shader unavailable");
 root=new GameObject("MercenaryCosmetics_"+style.Id);root.transform.SetParent(model.transform,false);
 // Emission and shape are disabled, so particles appear only through the Emit calls in Cue. A
 // cloth failure is only logged and leaves cloth null. Any other failure destroys what was already
 // made and rethrows.
 try{material=new Material(shader){name="MercenaryCosmetic_"+style.Id};material.mainTexture=style.SymbolTexture;material.color=style.Color;sparks=root.AddComponent<ParticleSystem>();var main=sparks.main;main.playOnAwake=false;main.loop=false;main.startLifetime=.23f;main.startSpeed=1.5f;main.startSize=.10f;main.maxParticles=48;main.simulationSpace=ParticleSystemSimulationSpace.World;main.startColor=style.Color;var em=sparks.emission;em.enabled=false;var shape=sparks.shape;shape.enabled=false;sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial=material;sparks.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var trailObject=new GameObject("MercenarySwordTrail");trailObject.transform.SetParent(root.transform,false);trail=trailObject.AddComponent<TrailRenderer>();trailMaterial=new Material(shader){name="MercenarySoftStreak_"+style.Id};trailMaterial.mainTexture=style.Streak;trailMaterial.color=style.Color;trail.sharedMaterial=trailMaterial;trail.time=.13f;trail.minVertexDistance=.035f;trail.startWidth=.065f;trail.endWidth=0;trail.emitting=false;trail.startColor=style.Color;trail.endColor=new Color(style.Color.r,style.Color.g,style.Color.b,0);selectUntil=Time.unscaledTime+5f;try{cloth=MercenaryCloth.Attach(model);}catch(Exception e){Debug.LogError("MERCENARY_FABRIC_FAILED "+style.Id+" "+e);}}catch{if(root)UnityEngine.Object.Destroy(root);if(material)UnityEngine.Object.Destroy(material);if(trailMaterial)UnityEngine.Object.Destroy(trailMaterial);throw;}
 }
 /// <summary>
 /// Searches the bones of the base renderers on every call for the bone named "SwordLength.3", and
 /// returns null when there is no CharacterModel or no such bone.
 /// </summary>
 Transform Sword(){var character=model.GetComponent<CharacterModel>();if(character)foreach(CharacterModel.RendererInfo info in character.baseRendererInfos){var skin=info.renderer as SkinnedMeshRenderer;if(skin!=null)foreach(Transform bone in skin.bones)if(bone&&bone.name=="SwordLength.3")return bone;}return null;}
 /// <summary>
 /// The select cue is retried each frame until the presentation accepts it or five seconds pass,
 /// and local sparks play only once it is accepted. If the sword is missing, the trail stays where
 /// it was and stops emitting.
 /// </summary>
 public void Update(){if(disposed||!model)return;cloth?.Update(Time.deltaTime);if(!selected&&presentation&&Time.unscaledTime<selectUntil){selected=presentation.TryCue("select");if(selected)Cue("select");}var sword=Sword();if(sword)trail.transform.position=sword.position;trail.emitting=sword&&Time.unscaledTime<trailUntil;
  foreach(EntityStateMachine machine in machines)if(machine&&machine.state!=null){Type type=machine.state.GetType();Type old;
   // The first state seen for a machine also counts as a change, so a state already running fires
   // its cue. Only these two state types map to cues.
   if(!states.TryGetValue(machine,out old)||old!=type){states[machine]=type;string cue=type.FullName=="EntityStates.Merc.Weapon.ThrowEvisProjectile"?"projectile":type.FullName=="EntityStates.Merc.FocusedAssaultPrep"?"assault":null;if(cue!=null){if(presentation)presentation.TryCue(cue);Cue(cue);}}}}
 /// <summary>
 /// Example: a "swing" at t=10.00 sets trailUntil to 10.20 and emits 7 fast sparks at the trail
 /// position. A second "swing" at 10.05 is dropped because 0.05 &lt; 0.075. "step" emits 2 small
 /// sparks at the model's feet, "death" emits 18 at the body core and other cues emit 10 there.
 /// Steps of 2.4 radians spread the velocities around the vertical axis.
 /// </summary>
 public void Cue(string cue){if(disposed||!model)return;float now=Time.unscaledTime;float last;if(gates.TryGetValue(cue,out last)&&now-last<.075f)return;gates[cue]=now;bool melee=cue=="swing"||cue=="finisher"||cue=="whirlwind"||cue=="rising"||cue=="eviscerate";if(melee){trailUntil=now+.20f;}Vector3 p=body?body.corePosition:model.transform.position;int count=melee?7:cue=="step"?2:cue=="death"?18:10;if(cue=="step")p=model.transform.position;else if(melee)p=trail.transform.position;var emit=new ParticleSystem.EmitParams{position=p,startColor=style.Color,startSize=cue=="step"?.055f:.12f,startLifetime=cue=="step"?.15f:.3f};for(int i=0;i<count;i++){emit.velocity=new Vector3(Mathf.Sin(i*2.4f),.3f+Mathf.Cos(i)*.3f,Mathf.Cos(i*2.4f))*(melee?2.5f:.9f);sparks.Emit(emit,1);}}
 /// <summary>
 /// The materials are destroyed one by one because destroying root removes the components but not
 /// the materials they reference.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;cloth?.Dispose();cloth=null;if(trail){trail.emitting=false;trail.Clear();}if(sparks)sparks.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);if(root)UnityEngine.Object.Destroy(root);if(material)UnityEngine.Object.Destroy(material);if(trailMaterial)UnityEngine.Object.Destroy(trailMaterial);} } }
