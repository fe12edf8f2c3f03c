/*
 * Adds extra Mercenary skins built from files in the plugin folder, described by a JSON manifest
 * that pins each file's SHA-256. The registration coroutine runs during catalog startup. It
 * validates the manifest and uses the game's first Mercenary skin as a template, checking that the
 * body and sword renderers keep a 93-bone layout on both the in-game model and the
 * character-select display. For each manifest entry it decodes meshes, clones and retunes native
 * materials, and bakes a SkinDef. Only after every skin bakes are the new skins appended to both
 * controllers. The saved original and committed arrays let a failure restore the previous lists.
 */
using System;using System.Collections;using System.Collections.Generic;using System.IO;using System.Linq;using System.Security.Cryptography;using System.Text;using BepInEx;using R2API.Utils;using RoR2;using UnityEngine;using UnityEngine.AddressableAssets;using UnityEngine.ResourceManagement.AsyncOperations;namespace Valnetix.Mercenary{[BepInPlugin(Guid,"Mercenary - Native Skin Additions",Version)][BepInDependency("com.bepis.r2api"),BepInDependency("com.bepis.r2api.language")]public sealed class MercenaryNativeSkins:BaseUnityPlugin{public const string Guid="valnetix.mercenary.native-skins",Version="0.2.0";static MercenaryNativeSkins instance;string folder;float deadline;bool registered;SkinDef[]originalBody,committedBody,originalDisplay,committedDisplay;
/// <summary>
/// A file name is a bare name inside the plugin folder, paired with its expected SHA-256 in
/// lowercase hex. A surface groups the files for one renderer; motion is optional cloth JSON, and
/// the other three files are required.
/// </summary>
[System.Serializable]public sealed class FileEntry{public string file,sha256;}[System.Serializable]public sealed class Surface{public FileEntry mesh,albedo,normal,motion;}
/// <summary>
/// The skinId must start with the required prefix and be unique in the manifest. It becomes the
/// SkinDef name and, uppercased, its language token; revision is only logged.
/// </summary>
[System.Serializable]public sealed class Entry{public string skinId,name,revision;public Surface body,sword;public FileEntry icon;}
/// <summary>
/// Only schema 1 with one to seven skins is accepted.
/// </summary>
[System.Serializable]public sealed class Manifest{public int schema;public Entry[]skins;}
/// <summary>
/// Handles from Load are appended to retained and kept. ownedSkins holds baked skins in manifest
/// order, and at commit they go after the native ones.
/// </summary>
ModelSkinController bodyController,displayController;readonly List<AsyncOperationHandle>retained=new List<AsyncOperationHandle>();readonly List<SkinDef>ownedSkins=new List<SkinDef>();
/// <summary>
/// Declaring SkinCatalog as depending on this class makes InitializeSkins run before the skin
/// catalog initializes. SyncDisplay is re-run at application load and at each main-menu
/// initialisation.
/// </summary>
void Awake(){instance=this;folder=System.IO.Path.GetDirectoryName(Info.Location);SystemInitializerInjector.InjectDependency(typeof(SkinCatalog),typeof(MercenaryNativeSkins));RoR2Application.onLoad+=SyncDisplay;RoR2.UI.MainMenu.MainMenuController.OnMainMenuInitialised+=SyncDisplay;}
/// <summary>
/// The guard is given Register, a predicate that turns true 60 real-time seconds after start, and
/// an error handler that rolls back and logs. Without a plugin instance an empty coroutine is
/// returned.
/// </summary>
[SystemInitializer(typeof(BodyCatalog),typeof(SurvivorCatalog))]static IEnumerator InitializeSkins(){if(!instance)return Empty();instance.deadline=Time.realtimeSinceStartup+60;return StartupGuard.Run(instance.Register,()=>Time.realtimeSinceStartup>instance.deadline,ex=>{instance.Rollback();instance.Logger.LogError("MERCENARY_NATIVE_SKINS_DISABLED "+ex);});}
static IEnumerator Empty(){yield break;}
/// <summary>
/// Each array is restored only if the controller still holds the exact array (by reference) this
/// plugin assigned, so a list replaced by other code since then is left alone.
/// </summary>
void Rollback(){registered=false;if(bodyController&&bodyController.skins==committedBody)bodyController.skins=originalBody;if(displayController&&displayController.skins==committedDisplay)displayController.skins=originalDisplay;}
/// <summary>
/// The name must equal its own file-name part and contain no "..", so no directory can be reached;
/// the hash must have 64 characters. Size must lie between 1 byte and 64 MiB (67108864 =
/// 64×1024×1024). The computed hash is compared as lowercase hex without dashes, so an uppercase
/// hash in the manifest never matches.
/// </summary>
byte[]Read(FileEntry entry){if(entry==null||string.IsNullOrWhiteSpace(entry.file)||Path.GetFileName(entry.file)!=entry.file||entry.file.Contains("..")||entry.sha256==null||entry.sha256.Length!=64)throw new InvalidDataException("Invalid asset entry");var path=Path.Combine(folder,entry.file);long size=new FileInfo(path).Length;if(size<1||size>67108864)throw new InvalidDataException("Asset size out of bounds: "+entry.file);byte[]data=File.ReadAllBytes(path);using(var sha=SHA256.Create())if(BitConverter.ToString(sha.ComputeHash(data)).Replace("-","").ToLowerInvariant()!=entry.sha256)throw new InvalidDataException("Asset hash mismatch: "+entry.file);return data;}
/// <summary>
/// The method yields one frame at a time until the load finishes. The result comes back through
/// assign, because an iterator cannot return a value, and a failed or empty load throws inside the
/// coroutine.
/// </summary>
IEnumerator Load<T>(object key,Action<T>assign) where T:UnityEngine.Object{var h=Addressables.LoadAssetAsync<T>(key);retained.Add(h);while(!h.IsDone)yield return null;if(h.Status!=AsyncOperationStatus.Succeeded||!h.Result)throw new InvalidOperationException("Native asset unavailable: "+typeof(T).Name);assign(h.Result);}
/// <summary>
/// Rejects a pack whose skin ids already appear on the controller, which blocks double
/// registration. Skin 0 serves as template; its parameters, meshes and materials may be inline or
/// addressable, with the renderer's own shared asset as the last fallback. Single() requires
/// exactly one renderer per name. Each Load finishes before the loop advances, so the captured slot
/// still holds the right index when the callback assigns. Both slots must end with 93 bones and 93
/// bindposes.
/// </summary>
IEnumerator Register(){var manifest=JsonUtility.FromJson<Manifest>(File.ReadAllText(Path.Combine(folder,"mercenary-native-assets.json")));if(manifest==null||manifest.schema!=1||manifest.skins==null||manifest.skins.Length<1||manifest.skins.Length>7)throw new InvalidDataException("Invalid Mercenary native manifest");if(manifest.skins.Any(e=>e==null||string.IsNullOrWhiteSpace(e.skinId)||!e.skinId.StartsWith("ValnetixMercenary",StringComparison.Ordinal)||string.IsNullOrWhiteSpace(e.name)||string.IsNullOrWhiteSpace(e.revision))||manifest.skins.Select(e=>e.skinId).Distinct().Count()!=manifest.skins.Length)throw new InvalidDataException("Invalid or duplicate skin identity");var body=BodyCatalog.FindBodyPrefab("MercBody");if(!body||!body.GetComponent<ModelLocator>())throw new InvalidOperationException("Mercenary body unavailable");var model=body.GetComponent<ModelLocator>().modelTransform.gameObject;bodyController=model.GetComponent<ModelSkinController>();if(!bodyController||bodyController.skins==null||bodyController.skins.Length==0)throw new InvalidOperationException("Native skin list unavailable");originalBody=bodyController.skins;if(originalBody.Any(s=>s&&manifest.skins.Any(e=>e.skinId==s.name)))throw new InvalidOperationException("Duplicate native pack registration");var native=originalBody[0];SkinDefParams np=native.skinDefParams;if(!np&&native.skinDefParamsAddress!=null&&native.skinDefParamsAddress.RuntimeKeyIsValid())yield return Load<SkinDefParams>(native.skinDefParamsAddress.RuntimeKey,v=>np=v);if(!np)throw new InvalidOperationException("Native parameters unavailable");var renderers=NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(model,true,np);var targets=new[]{renderers.Single(r=>r.name=="MercMesh"),renderers.Single(r=>r.name=="MercSwordMesh")};var references=new Mesh[2];var materials=new Material[2];var infos=new CharacterModel.RendererInfo[2];for(int slot=0;slot<2;slot++){var target=targets[slot];var replacement=np.meshReplacements.FirstOrDefault(r=>r.renderer==target);references[slot]=replacement.mesh;if(!references[slot]&&replacement.meshAddress!=null&&replacement.meshAddress.RuntimeKeyIsValid())yield return Load<Mesh>(replacement.meshAddress.RuntimeKey,v=>references[slot]=v);if(!references[slot])references[slot]=target.sharedMesh;infos[slot]=np.rendererInfos.First(r=>r.renderer==target);materials[slot]=infos[slot].defaultMaterial;if(!materials[slot]&&infos[slot].defaultMaterialAddress!=null&&infos[slot].defaultMaterialAddress.RuntimeKeyIsValid())yield return Load<Material>(infos[slot].defaultMaterialAddress.RuntimeKey,v=>materials[slot]=v);if(!materials[slot])materials[slot]=target.sharedMaterial;if(!references[slot]||!materials[slot]||!materials[slot].shader||target.bones.Length != 93 || references[slot].bindposes.Length!=93)throw new InvalidOperationException("Native renderer contract differs: "+target.name);}
// Inactive children are searched too, since display prefabs may hold disabled models.
var survivor=SurvivorCatalog.FindSurvivorDefFromBody(body);if(!survivor||!survivor.displayPrefab)throw new InvalidOperationException("Mercenary display unavailable");var displayModel=survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);if(!displayModel)throw new InvalidOperationException("Mercenary display model unavailable");
// Custom meshes index bones by the body renderer's order. The display renderers must therefore
// list the same bone names in the same order, or those indices would bind to the wrong bones
// there.
foreach(var target in targets){var match=NativeRenderers.GetSkinRenderers<SkinnedMeshRenderer>(displayModel,true,null).Single(r=>r.name==target.name);if(match.bones.Length!= 93 || !match.bones.Select(b=>b?b.name:"").SequenceEqual(target.bones.Select(b=>b?b.name:"")))throw new InvalidOperationException("Display bone order differs: "+target.name);}
// A controller is added if the display model has none; its prior skins are saved for rollback.
displayController=displayModel.GetComponent<ModelSkinController>()??displayModel.gameObject.AddComponent<ModelSkinController>();originalDisplay=displayController.skins;
// Slot 0 is the body and slot 1 the sword, so mesh names end in "_Body" or "_Sword" after the skin
// id. Cloth data is registered against the new mesh only when a motion file is named. The material
// starts as a copy of the native one so it keeps its shader.
foreach(var entry in manifest.skins){var surfaces=new[]{entry.body,entry.sword};var newInfos=new CharacterModel.RendererInfo[2];var replacements=new List<SkinDefParams.MeshReplacement>();for(int slot=0;slot<2;slot++){if(surfaces[slot]==null)throw new InvalidDataException("Missing body or separate sword");var mesh=ReadMesh(Read(surfaces[slot].mesh),targets[slot],references[slot]);mesh.name=entry.skinId+(slot==0?"_Body":"_Sword");if(surfaces[slot].motion!=null&&!string.IsNullOrEmpty(surfaces[slot].motion.file))MercenaryCloth.Register(mesh,JsonUtility.FromJson<Eclipse.AdvancedSkins.NativeClothDefinition>(Encoding.UTF8.GetString(Read(surfaces[slot].motion))));var material=new Material(materials[slot]);material.name=mesh.name+"_Material";
// Albedo is decoded as sRGB and the normal map as linear data; the tint and the lighting values
// are then fixed.
material.SetTexture("_MainTex",Texture(Read(surfaces[slot].albedo),false));material.SetTexture("_NormalTex",Texture(Read(surfaces[slot].normal),true));material.SetColor("_Color",Color.white);material.SetFloat("_NormalStrength",0.45f);material.SetFloat("_Smoothness",0.35f);material.SetFloat("_SpecularStrength",0.3f);material.SetFloat("_SpecularExponent",8);
// Emission, flowmap, forced specular and limb removal are switched off through both keywords and
// floats, so settings inherited from the native material have no effect on the new textures.
material.SetTexture("_EmTex",Texture2D.blackTexture);material.SetFloat("_EmPower",0);foreach(string k in new[]{"FLOWMAP","FORCE_SPEC","LIMBREMOVAL"})material.DisableKeyword(k);material.SetFloat("_FlowmapOn",0);material.SetFloat("_FlowEmissionStrength",0);material.SetFloat("_ForceSpecOn",0);material.SetFloat("_LimbRemovalOn",0);
// RendererInfo is a struct, so info is a copy; the shared infos array keeps the native values for
// the next skin.
var info=infos[slot];info.defaultMaterial=material;info.defaultMaterialAddress=new AssetReferenceT<Material>("");newInfos[slot]=info;
replacements.Add(new SkinDefParams.MeshReplacement{renderer=targets[slot],mesh=mesh,meshAddress=new AssetReferenceT<Mesh>("")});}
// Each skin gets its own parameter object; only renderer infos and mesh replacements are filled
// in.
var parameters=ScriptableObject.CreateInstance<SkinDefParams>();parameters.rendererInfos=newInfos;parameters.meshReplacements=replacements.ToArray();
// The native skin is the base skin, and the display name gets a " (Playtest)" suffix. The icon
// sprite covers the whole texture with a centred pivot. Baking proceeds only if the untouched
// collections defaulted to non-null, and a null runtimeSkin after the bake counts as failure.
var skin=ScriptableObject.CreateInstance<SkinDef>();skin.name=entry.skinId;skin.nameToken=entry.skinId.ToUpperInvariant();R2API.LanguageAPI.Add(skin.nameToken,entry.name+" (Playtest)");skin.rootObject=model;skin.baseSkins=new[]{native};skin.skinDefParams=parameters;skin.skinDefParamsAddress=new AssetReferenceT<SkinDefParams>("");skin.unlockableDef=null;var icon=Texture(Read(entry.icon),false);skin.icon=Sprite.Create(icon,new Rect(0,0,icon.width,icon.height),new Vector2(.5f,.5f));if(parameters.gameObjectActivations==null||parameters.lightReplacements==null||parameters.projectileGhostReplacements==null||parameters.minionSkinReplacements==null)throw new InvalidOperationException("Native SkinDefParams collection defaults changed");yield return skin.BakeAsync();if(skin.runtimeSkin==null)throw new InvalidOperationException("Private bake failed: "+entry.skinId);ownedSkins.Add(skin);Logger.LogInfo("MERCENARY_NATIVE_SKIN_PREPARED id="+entry.skinId+" revision="+entry.revision+" separateSword=true");}
// If the list changed while this coroutine yielded, it aborts before committing. The display gets
// a clone, so each controller holds its own array and Rollback can compare them separately.
// registered is set last.
if(bodyController.skins!=originalBody)throw new InvalidOperationException("Skin list changed during native-pack startup");committedBody=originalBody.Concat(ownedSkins).ToArray();committedDisplay=(SkinDef[])committedBody.Clone();bodyController.skins=committedBody;displayController.skins=committedDisplay;registered=true;Logger.LogInfo("MERCENARY_NATIVE_SKINS_REGISTERED count="+ownedSkins.Count+" nativeAnimatorRetained=true");}
/// <summary>
/// The 2×2 size is only a start, because LoadImage resizes the texture to the decoded image;
/// mipmaps are enabled.
/// </summary>
static Texture2D Texture(byte[]data,bool linear){var tex=new Texture2D(2,2,TextureFormat.RGBA32,true,linear){filterMode=FilterMode.Trilinear,anisoLevel=4};if(!ImageConversion.LoadImage(tex,data,false))throw new InvalidDataException("Texture decode failed");return tex;}
/// <summary>
/// Every float read from a mesh must be finite; NaN or infinity aborts the load.
/// </summary>
static bool Finite(float v){return !float.IsNaN(v)&&!float.IsInfinity(v);}static float Float(BinaryReader r){float v=r.ReadSingle();if(!Finite(v))throw new InvalidDataException("Non-finite mesh value");return v;}
/// <summary>
/// Layout: ASCII "PWE2", then vertex, triangle-index and joint counts as little-endian ints. Limits
/// are 3–100000 vertices and 3–600000 indices in a multiple of 3. The joint count must be exactly
/// 93 and equal the renderer's bone count.
/// </summary>
static Mesh ReadMesh(byte[]bytes,SkinnedMeshRenderer renderer,Mesh reference){using(var br=new BinaryReader(new MemoryStream(bytes,false))){if(Encoding.ASCII.GetString(br.ReadBytes(4))!="PWE2")throw new InvalidDataException("Mesh signature");int vc=br.ReadInt32(),tc=br.ReadInt32(),jc=br.ReadInt32();if(vc<3||vc>100000||tc<3||tc>600000||tc%3!=0||jc!=93||renderer.bones.Length!=jc)throw new InvalidDataException("Mesh dimensions");
// Each joint name is a 1–128 byte UTF-8 string with a length prefix. map[i] is the renderer's
// index for file joint i; for example, a name found at renderer index 5 gives map[i]=5. Each bone
// may be claimed once, so all 93 are mapped one-to-one.
var map=new int[jc];var used=new HashSet<int>();for(int i=0;i<jc;i++){int n=br.ReadInt32();if(n<1||n>128)throw new InvalidDataException("Bone-name size");string name=Encoding.UTF8.GetString(br.ReadBytes(n));int idx=Array.FindIndex(renderer.bones,b=>b&&b.name==name);if(idx<0||!used.Add(idx))throw new InvalidDataException("Bone-name mapping");map[i]=idx;}
// Sixteen floats per joint are read row by row. Each must lie within 0.001 of the native bindpose
// at the mapped bone, and the matrix is stored at that bone's index, so binds follow the
// renderer's bone order.
var binds=new Matrix4x4[jc];var expected=reference.bindposes;for(int i=0;i<jc;i++){var m=new Matrix4x4();for(int a=0;a<4;a++)for(int b=0;b<4;b++){m[a,b]=Float(br);if(Math.Abs(m[a,b]-expected[map[i]][a,b])>.001f)throw new InvalidDataException("Native inverse-bind mismatch");}binds[map[i]]=m;}
var verts=new Vector3[vc];var normals=new Vector3[vc];var uvs=new Vector2[vc];var weights=new BoneWeight[vc];
// A vertex is a position, a normal, a UV, four joint indices remapped through map, and four
// non-negative weights summing to 1 within 0.0001 (0.5, 0.3, 0.2, 0 passes).
for(int i=0;i<vc;i++){verts[i]=new Vector3(Float(br),Float(br),Float(br));normals[i]=new Vector3(Float(br),Float(br),Float(br));uvs[i]=new Vector2(Float(br),Float(br));var joints=new int[4];for(int j=0;j<4;j++){int r=br.ReadInt32();if(r<0||r>=jc)throw new InvalidDataException("Joint index");joints[j]=map[r];}float[]w=new float[4];for(int j=0;j<4;j++){w[j]=Float(br);if(w[j]<0)throw new InvalidDataException("Negative weight");}if(Math.Abs(w.Sum()-1)>.0001f)throw new InvalidDataException("Weight sum");weights[i]=new BoneWeight{boneIndex0=joints[0],boneIndex1=joints[1],boneIndex2=joints[2],boneIndex3=joints[3],weight0=w[0],weight1=w[1],weight2=w[2],weight3=w[3]};}
// Every triangle index must name an existing vertex, and the stream must end exactly after the
// last one.
var tris=new int[tc];for(int i=0;i<tc;i++){tris[i]=br.ReadInt32();if(tris[i]<0||tris[i]>=vc)throw new InvalidDataException("Triangle index");}if(br.BaseStream.Position!=br.BaseStream.Length)throw new InvalidDataException("Trailing mesh bytes");
// More than 65535 vertices need 32-bit indices; for example, 70000 vertices selects UInt32. Bounds
// and tangents are computed because the file carries neither.
var mesh=new Mesh{indexFormat=vc>65535?UnityEngine.Rendering.IndexFormat.UInt32:UnityEngine.Rendering.IndexFormat.UInt16,vertices=verts,normals=normals,uv=uvs,boneWeights=weights,bindposes=binds,triangles=tris};mesh.RecalculateBounds();mesh.RecalculateTangents();return mesh;}}
/// <summary>
/// Runs only after a successful commit, giving the display a separate copy of the body's current
/// list.
/// </summary>
void SyncDisplay(){if(registered&&bodyController&&displayController)displayController.skins=(SkinDef[])bodyController.skins.Clone();}
/// <summary>
/// The static instance is cleared only if it still points at this plugin.
/// </summary>
void OnDestroy(){RoR2Application.onLoad-=SyncDisplay;RoR2.UI.MainMenu.MainMenuController.OnMainMenuInitialised-=SyncDisplay;if(instance==this)instance=null;}}}
