/*
 * Keeps a table from shared mesh to cloth definition, and for a given model builds cloth motion on
 * the first skinned renderer whose shared mesh is registered, or returns null when none matches.
 */
using System.Collections.Generic;
using Eclipse.AdvancedSkins;
using UnityEngine;
namespace Valnetix.Mercenary { internal static class MercenaryCloth { private static readonly Dictionary<Mesh,NativeClothDefinition> recipes=new Dictionary<Mesh,NativeClothDefinition>();
 /// <summary>
 /// Register uses Dictionary.Add, so registering the same mesh twice throws.
 /// </summary>
 internal static void Register(Mesh mesh,NativeClothDefinition recipe){recipes.Add(mesh,recipe);} internal static NativeClothMotion Attach(GameObject model){foreach(SkinnedMeshRenderer renderer in NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(model,true,null)) {NativeClothDefinition recipe; if(renderer && renderer.sharedMesh&&recipes.TryGetValue(renderer.sharedMesh,out recipe))return new NativeClothMotion(renderer,recipe);}return null;} }}
