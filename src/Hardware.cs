/*
 * Drives what the reward machine shows and plays. PortalPreview points a second camera out of a
 * rift's destination and renders it into a texture. It then projects the window mesh through the
 * viewer's camera so the far side lines up with the viewer's screen. MachinePresentation is ticked
 * with each snapshot and turns draw progress into one-shot voice cues. It also runs a steam burst
 * and tray lamp for unique prizes, a pointer flinch after a knock, and a sensor that turns toward
 * nearby players. It ticks its ReceiptPrinter with the snapshot's receipt, so the paper grows out
 * of the slot and its text appears line by line.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Rendering;
namespace Nagrodomad;

/// <summary>
/// Holds a private copy of the window mesh whose UVs Tick rewrites, and a render texture the
/// preview camera draws into. Ready and Frames are advanced only by the end-of-render callback.
/// </summary>
sealed class PortalPreview : IDisposable{readonly GameObject surface,cameraRoot,volumeRoot;readonly Camera camera;readonly HDAdditionalCameraData data;readonly Material material;readonly Mesh mesh;readonly Vector3[] vertices;readonly Vector2[] uv;readonly RenderTexture target;Matrix4x4 regularProjection;float nextFrame;Camera copiedCamera;readonly string map;internal bool Ready{get;private set;}internal int Frames{get;private set;}
/// <summary>
/// The mesh is copied and marked dynamic because Tick overwrites its UVs. The render texture is
/// bound to the HDRP unlit colour map when the shader has one, else to _MainTex.
/// </summary>
internal PortalPreview(Transform parent,Mesh source,string name){mesh=UnityEngine.Object.Instantiate(source);mesh.name="Freight Rift projected window";mesh.MarkDynamic();vertices=mesh.vertices;uv=new Vector2[vertices.Length];material=new Material(PrizeSymbols.Ink("Rift live view tint",new Color(.55f,.63f,.68f)));material.name="Freight Rift live window";map=material.HasProperty("_UnlitColorMap")?"_UnlitColorMap":"_MainTex";target=new RenderTexture(512,288,24,RenderTextureFormat.ARGB32);target.name="Freight Rift remote view "+name;target.filterMode=FilterMode.Bilinear;target.wrapMode=TextureWrapMode.Clamp;target.useMipMap=false;target.antiAliasing=1;target.Create();material.SetTexture(map,target);
// The window stays inactive until the preview camera has rendered at least once, so an empty
// texture is never shown.
surface=new GameObject("Rift destination view"){layer=2};surface.transform.SetParent(parent,false);surface.AddComponent<MeshFilter>().sharedMesh=mesh;var renderer=surface.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=ShadowCastingMode.Off;renderer.receiveShadows=false;surface.SetActive(false);
// The camera is created disabled and is enabled only by Tick for a frame it should render. The
// projection getter hands HDRP the plain projection kept in regularProjection, while the camera
// itself gets the oblique one.
cameraRoot=new GameObject("Freight Rift preview camera "+name);camera=cameraRoot.AddComponent<Camera>();camera.enabled=false;data=cameraRoot.AddComponent<HDAdditionalCameraData>();data.nonObliqueProjectionGetter=_=>regularProjection;volumeRoot=new GameObject("Freight Rift preview volume "+name);RenderPipelineManager.endCameraRendering+=Rendered;}
/// <summary>
/// Leaves the camera off unless the viewer meets every condition. The viewer must be within 25 m of
/// the point 1.55 m above the entrance, on its front side and facing it. The 1/15 s throttle must
/// also have passed, and the point must fall inside a viewport range padded past 0..1. Example: a
/// viewer 30 m away gives 900 &gt; 625, so nothing is rendered.
/// </summary>
internal void Tick(Camera viewer,Transform entrance,Point destination){camera.enabled=false;if(!viewer||destination==null)return;var center=entrance.position+Vector3.up*PortalView.CenterHeight;var toViewer=center-viewer.transform.position;if(toViewer.sqrMagnitude>25*25||Vector3.Dot(viewer.transform.position-center,entrance.forward)<=.03f||Vector3.Dot(toViewer,viewer.transform.forward)<=0||Time.unscaledTime<nextFrame)return;var screen=viewer.WorldToViewportPoint(center);if(screen.x<-.3f||screen.x>1.3f||screen.y<-.6f||screen.y>1.6f)return;nextFrame=Time.unscaledTime+1/15f;
// Settings are copied only when the viewer camera changes. CopyTo overwrites the HDRP data,
// including the projection getter, so the getter is set again.
if(copiedCamera!=viewer){copiedCamera=viewer;camera.CopyFrom(viewer);var viewerData=viewer.GetComponent<HDAdditionalCameraData>();if(viewerData)viewerData.CopyTo(data);data.nonObliqueProjectionGetter=_=>regularProjection;
data.volumeAnchorOverride=volumeRoot.transform;data.hasPersistentHistory=true;camera.targetTexture=target;camera.allowDynamicResolution=false;camera.depth=viewer.depth-10;}
// Layer 2 holds the window surface, so removing it keeps the window out of its own picture. The
// plain projection is saved before the oblique one replaces it.
camera.cullingMask=viewer.cullingMask&~(1<<2);camera.fieldOfView=viewer.fieldOfView;camera.aspect=viewer.aspect;camera.nearClipPlane=.04f;camera.farClipPlane=120;camera.ResetProjectionMatrix();regularProjection=camera.projectionMatrix;
// Maps offsets from the entrance into the destination's yaw, turned 180 degrees so that looking
// into the entrance looks out of the exit. The camera keeps the viewer's rotated offset from the
// entrance center, so the far view shifts as the viewer moves. The volume anchor sits 0.8 m out
// from the exit.
var yaw=Quaternion.Euler(0,destination.Yaw,0);var rotation=yaw*Quaternion.Euler(0,180,0)*Quaternion.Inverse(entrance.rotation);var exit=NagroPlugin.V(destination)+Vector3.up*PortalView.CenterHeight;camera.transform.SetPositionAndRotation(exit+rotation*(viewer.transform.position-center),rotation*viewer.transform.rotation);var direction=yaw*Vector3.forward;volumeRoot.transform.position=exit+direction*.8f;
// Puts a near clip plane 0.035 m in front of the exit, facing out, so geometry behind the
// destination cannot block the view. The plane is built in camera space as (n, -dot(p, n)).
var point=camera.worldToCameraMatrix.MultiplyPoint(exit+direction*.035f);var normal=camera.worldToCameraMatrix.MultiplyVector(direction).normalized;var plane=new Vector4(normal.x,normal.y,normal.z,-Vector3.Dot(point,normal));camera.projectionMatrix=camera.CalculateObliqueMatrix(plane);
// Each vertex is projected by the viewer's camera and mapped to 0..1 with 0.5/w, so the texture is
// sampled in screen space. Example: clip x equal to w gives u 1, and -w gives u 0. A near-zero w
// maps to 0.5.
var matrix=viewer.projectionMatrix*viewer.worldToCameraMatrix*surface.transform.localToWorldMatrix;for(int i=0;i<vertices.Length;i++){var clip=matrix*new Vector4(vertices[i].x,vertices[i].y,vertices[i].z,1);var inverse=Mathf.Abs(clip.w)>1e-4f?.5f/clip.w:0;uv[i]=new Vector2(clip.x*inverse+.5f,clip.y*inverse+.5f);}mesh.uv=uv;
// NearView repeats Tick's distance, side and facing tests, without the throttle or viewport check.
// 625 is 25 squared.
camera.enabled=true;surface.SetActive(Ready);}internal static bool NearView(Camera viewer,Transform entrance){if(!viewer)return false;var center=entrance.position+Vector3.up*PortalView.CenterHeight;var toViewer=center-viewer.transform.position;return toViewer.sqrMagnitude<=625f&&Vector3.Dot(toViewer,viewer.transform.forward)>0&&Vector3.Dot(viewer.transform.position-center,entrance.forward)>.03f;}
/// <summary>
/// Runs for every camera HDRP finishes, but only this preview counts. Its first frame sets Ready
/// and shows the surface.
/// </summary>
void Rendered(ScriptableRenderContext context,Camera rendered){if(rendered!=camera)return;Frames++;Ready=true;surface.SetActive(true);}
/// <summary>
/// Unsubscribes before destroying anything, so the callback never reaches destroyed objects.
/// Turbulence returns a new copy with white colour at alpha 0.2 and a transparent surface,
/// validated so HDRP updates its keywords.
/// </summary>
public void Dispose(){RenderPipelineManager.endCameraRendering-=Rendered;if(camera){camera.enabled=false;camera.targetTexture=null;}if(target){target.Release();UnityEngine.Object.Destroy(target);}if(cameraRoot)UnityEngine.Object.Destroy(cameraRoot);if(volumeRoot)UnityEngine.Object.Destroy(volumeRoot);if(surface)UnityEngine.Object.Destroy(surface);if(material)UnityEngine.Object.Destroy(material);if(mesh)UnityEngine.Object.Destroy(mesh);}internal static Material Turbulence(Material source){var result=new Material(source);result.name="Freight Rift translucent turbulence";foreach(var name in new[]{"_UnlitColor","_BaseColor","_Color"})if(result.HasProperty(name))result.SetColor(name,new Color(1,1,1,.2f));if(result.HasProperty("_BlendMode"))result.SetFloat("_BlendMode",0);HDMaterial.SetSurfaceType(result,true);HDMaterial.ValidateMaterial(result);return result;}}
/// <summary>
/// accepted, drawing and committed hold the draw id whose coin, draw and reveal cue was already
/// queued, so each plays once per draw. knockedAt and celebration start at negative infinity, so the
/// flinch and lamp begin off.
/// </summary>
sealed class MachinePresentation:IDisposable{readonly NagroPlugin plugin;readonly MachineAudio sound;readonly MachineCabinet cabinet;readonly Transform root;readonly Light trayLight;readonly ParticleSystem steam;readonly Texture2D mistTexture;readonly Material mistMaterial;internal readonly ReceiptPrinter Printer;string accepted,drawing,committed,lastCueId;bool seenState;double knockedAt=double.NegativeInfinity,celebration=double.NegativeInfinity;float nextSensor;Quaternion sensorTarget=Quaternion.identity;DepositItemsDesk counter;
internal CorporateVoice Voice=>sound.Voice;internal string LastCue{get;private set;}internal int CueCount{get;private set;}
internal MachinePresentation(Transform root,NagroPlugin plugin,MachineAudio sound,MachineCabinet cabinet){this.root=root;this.plugin=plugin;this.sound=sound;this.cabinet=cabinet;
Printer=new ReceiptPrinter(root,sound,plugin);
// The lamp starts off; Tick lights it for three seconds after a unique prize.
var light=new GameObject("Restricted equipment tray lamp");light.transform.SetParent(root,false);light.transform.localPosition=new Vector3(-.475f,.69f,.76f);trayLight=light.AddComponent<Light>();trayLight.type=LightType.Point;trayLight.color=new Color(1,.7f,.28f);trayLight.range=1.7f;trayLight.shadows=LightShadows.None;trayLight.enabled=false;
var vent=new GameObject("Reward hatch pressure release");vent.transform.SetParent(root,false);vent.transform.localPosition=new Vector3(-.475f,.39f,.69f);vent.transform.localRotation=Quaternion.Euler(-90,0,0);steam=vent.AddComponent<ParticleSystem>();steam.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
// Emission is off, so steam appears only from the fixed burst Tick fires with Emit. Particles grow
// from half to 2.3 times their start size over their lifetime.
var main=steam.main;main.playOnAwake=false;main.loop=false;main.maxParticles=20;main.startLifetime=new ParticleSystem.MinMaxCurve(.7f,1.3f);main.startSize=new ParticleSystem.MinMaxCurve(.07f,.15f);main.startSpeed=.18f;main.simulationSpace=ParticleSystemSimulationSpace.World;var emission=steam.emission;emission.enabled=false;var shape=steam.shape;shape.shapeType=ParticleSystemShapeType.Cone;shape.angle=12;shape.radius=.1f;var grow=steam.sizeOverLifetime;grow.enabled=true;grow.size=new ParticleSystem.MinMaxCurve(1,AnimationCurve.Linear(0,.5f,1,2.3f));
// Builds the mist sprite as a radial falloff. Alpha is 0.17 at the center and falls with the
// square of (1 - distance) to zero at the edge. Example: halfway out gives 0.17 * 0.25 = 0.0425.
// Each material setting is applied only when the shader has that property.
mistTexture=new Texture2D(32,32,TextureFormat.RGBA32,false);mistTexture.name="Pressure mist";mistTexture.wrapMode=TextureWrapMode.Clamp;var pixels=new Color[32*32];for(int y=0;y<32;y++)for(int x=0;x<32;x++){var d=new Vector2((x-15.5f)/15.5f,(y-15.5f)/15.5f).magnitude;pixels[y*32+x]=new Color(.8f,.82f,.79f,Mathf.Pow(Mathf.Max(0,1-d),2)*.17f);}mistTexture.SetPixels(pixels);mistTexture.Apply(false,true);mistMaterial=new Material(Shader.Find("HDRP/Unlit")??Shader.Find("Unlit/Transparent"));mistMaterial.name="Machine pressure mist";mistMaterial.renderQueue=3000;if(mistMaterial.HasProperty("_UnlitColorMap"))mistMaterial.SetTexture("_UnlitColorMap",mistTexture);if(mistMaterial.HasProperty("_UnlitColor"))mistMaterial.SetColor("_UnlitColor",Color.white);if(mistMaterial.HasProperty("_MainTex"))mistMaterial.SetTexture("_MainTex",mistTexture);foreach(var setting in new[]{new Vector2(0,1),new Vector2(1,5),new Vector2(2,10),new Vector2(3,0)}){var name=setting.x==0?"_SurfaceType":setting.x==1?"_SrcBlend":setting.x==2?"_DstBlend":"_ZWrite";if(mistMaterial.HasProperty(name))mistMaterial.SetFloat(name,setting.y);}mistMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");mistMaterial.EnableKeyword("_UNLIT_COLOR_MAP");vent.GetComponent<ParticleSystemRenderer>().sharedMaterial=mistMaterial;}
/// <summary>
/// Uses an FNV-1a hash of the id to pick variant 0 or 1, so the same id always gets the same line.
/// Example: "coin" becomes "coin0" or "coin1".
/// </summary>
static string Variant(string kind,string id){uint hash=2166136261;foreach(var c in id)hash=(hash^c)*16777619;return kind+(hash%2).ToString();}
/// <summary>
/// Ignores an id equal to the last one. Knock and idle cues need idle behaviour on, the machine
/// landed and no draw. A knock plays at half volume and starts the pointer flinch, while idle lines
/// queue at priority 1. Post cues queue at 60. Any other cue returns without being recorded.
/// </summary>
internal void Cue(string cue,string id,double now){if(string.IsNullOrEmpty(cue)||string.IsNullOrEmpty(id)||lastCueId==id)return;if(cue=="knock"||cue.StartsWith("idle",StringComparison.Ordinal)){if(!NagroLoader.IdleBehaviour.Value||!plugin.Landed||plugin.snapshot?.Draw!=null)return;if(cue=="knock"){sound.Play(sound.Knock,plugin.SoundVolume*.5f);knockedAt=now;}else sound.Voice.Queue(cue,1,now);}else if(cue.StartsWith("post",StringComparison.Ordinal))sound.Voice.Queue(cue,60,now);else return;lastCueId=id;LastCue=cue;CueCount++;}
/// <summary>
/// A paid draw seen in the first valid snapshot, or while not landed, is marked committed, so its
/// reveal is not announced later. Coin and draw cues play only within two seconds of the draw's
/// start.
/// </summary>
internal void Tick(Snapshot state,double now){bool valid=state!=null&&!string.IsNullOrEmpty(state.Campaign),landed=plugin.Landed;if(valid&&(state.Draw?.Paid??false)&&(!seenState||!landed))committed=state.Draw.Id;if(valid)seenState=true;Printer.Tick(state?.Receipt,valid);var draw=valid&&landed?state.Draw:null;if(!NagroLoader.IdleBehaviour.Value)sound.Voice.StopIdle(now);if(draw!=null){sound.Voice.StopIdle(now);knockedAt=double.NegativeInfinity;if(accepted!=draw.Id){accepted=draw.Id;if(draw.AwaitingLever&&now-draw.Started<2)sound.Voice.Queue(Variant("coin",draw.Id),20,now);}if(!draw.AwaitingLever&&drawing!=draw.Id){drawing=draw.Id;if(now-draw.Started<2)sound.Voice.Queue(Variant("draw",draw.Id),30,now);}
// Picks the reveal category: unique, company item as parcel, small when the multiplier is at most
// 2 for a super token or 1 otherwise, else cash. Example: multiplier 2 on a normal token is cash.
// The steam seed is the token number, at least 1, so a token repeats its burst pattern.
if(draw.Paid&&committed!=draw.Id){committed=draw.Id;var category=draw.Prize.Kind==PrizeKind.Unique?"unique":draw.Prize.Kind==PrizeKind.CompanyItem?"parcel":draw.Prize.Multiplier<=(draw.TokenKind==GearKind.SuperToken?2:1)?"small":"cash";sound.Voice.Queue(Variant(category,draw.Id),50,now);if(draw.Prize.Kind==PrizeKind.Unique&&NagroLoader.UniquePresentation.Value){celebration=now;steam.useAutoRandomSeed=false;steam.randomSeed=(uint)Math.Max(1,draw.Token);steam.Emit(14);}}}
// The lamp fades linearly over three seconds: 1.5 s after a reveal it is 0.5, giving intensity
// 0.9. The flinch is a 2.5-degree sine at 19 rad/s that shrinks to zero over 0.8 s, added to the
// pointer's 180-degree rest angle.
if((!NagroLoader.UniquePresentation.Value)&&steam.particleCount>0)steam.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var lamp=NagroLoader.UniquePresentation.Value?Mathf.Clamp01(1-(float)(now-celebration)/3):0;trayLight.enabled=lamp>0;trayLight.intensity=lamp*1.8f;var flinch=now-knockedAt<.8?Mathf.Sin((float)(now-knockedAt)*19)*2.5f*Mathf.Clamp01(1-(float)(now-knockedAt)/.8f):0;cabinet.Pointer.localRotation=Quaternion.Euler(0,0,180+flinch);Sensor();sound.Voice.Tick(now,plugin.SoundVolume,counter&&counter.attacking);}
/// <summary>
/// Recomputes the target every 0.15 s while the Slerp runs every frame. nearest starts at 36, so
/// only living, controlled players within 6 m and in front of the machine count, and the closest
/// wins. Aim is 1.45 m above the player, clamped to 35 degrees of yaw and 20 of pitch. With no
/// player it eases back to identity.
/// </summary>
void Sensor(){if(Time.unscaledTime>=nextSensor){nextSensor=Time.unscaledTime+.15f;sensorTarget=Quaternion.identity;if(!counter)counter=UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();float nearest=36;if(NagroLoader.IdleBehaviour.Value&&NagroPlugin.Round)foreach(var player in NagroPlugin.Round.allPlayerScripts){if(!player||!player.isPlayerControlled||player.isPlayerDead)continue;var offset=player.transform.position+Vector3.up*1.45f-cabinet.Sensor.position;var local=root.InverseTransformDirection(offset);if(local.z<=0||offset.sqrMagnitude>=nearest)continue;nearest=offset.sqrMagnitude;float yaw=Mathf.Clamp(Mathf.Atan2(local.x,local.z)*Mathf.Rad2Deg,-35,35);float pitch=Mathf.Clamp(-Mathf.Atan2(local.y,new Vector2(local.x,local.z).magnitude)*Mathf.Rad2Deg,-20,20);sensorTarget=Quaternion.Euler(pitch,yaw,0);}}cabinet.Sensor.localRotation=Quaternion.Slerp(cabinet.Sensor.localRotation,sensorTarget,Time.unscaledDeltaTime*3);}
public void Dispose(){if(steam)steam.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);if(mistMaterial)UnityEngine.Object.Destroy(mistMaterial);if(mistTexture)UnityEngine.Object.Destroy(mistTexture);}}
/// <summary>
/// Top is the slot height and Length the full sheet length, in root space.
/// </summary>
sealed class ReceiptPrinter{const float Top=1.2f,Length=.43f;readonly Transform sheet,curl;readonly TextMesh ink;readonly GameObject paper;readonly MachineAudio audio;readonly NagroPlugin plugin;
/// <summary>
/// Printing holds for 2.9 s after an animated print starts. started at negative infinity shows the
/// receipt already complete.
/// </summary>
bool initialized,wasEnabled;double started=double.NegativeInfinity;string[] lines=Array.Empty<string>();int printedLines=-1;internal string ReceiptId{get;private set;}internal string FullText{get;private set;}internal bool Printing=>initialized&&Time.unscaledTimeAsDouble<started+2.9;internal Transform Paper=>sheet;
internal ReceiptPrinter(Transform root,MachineAudio audio,NagroPlugin plugin){this.audio=audio;this.plugin=plugin;var steel=Models.Finish("Printer steel",new Color(.19f,.21f,.19f),.6f);var dark=Models.Finish("Printer aperture",new Color(.012f,.016f,.014f),0);var stock=Models.Finish("Thermal receipt paper",new Color(.91f,.89f,.79f),0);
Models.Part(root,"Thermal printer bezel",PrimitiveType.Cube,new Vector3(.27f,1.22f,.555f),new Vector3(.41f,.105f,.075f),steel);Models.Part(root,"Receipt exit slot",PrimitiveType.Cube,new Vector3(.27f,Top,.6f),new Vector3(.35f,.014f,.016f),dark);
paper=new GameObject("Printed reward receipt");paper.transform.SetParent(root,false);sheet=Models.Part(paper.transform,"Paper stock",PrimitiveType.Cube,Vector3.zero,Vector3.one,stock).transform;curl=Models.Part(paper.transform,"Curled paper edge",PrimitiveType.Cylinder,Vector3.zero,new Vector3(.022f,.17f,.022f),stock,Quaternion.Euler(0,0,90)).transform;
ink=Models.Text(paper.transform,"Printed compensation receipt","",new Vector3(.27f,Top-.016f,.635f),.0048f,new Color(.006f,.006f,.005f));ink.anchor=TextAnchor.UpperCenter;ink.lineSpacing=1.05f;paper.SetActive(false);}
/// <summary>
/// Amount lines appear only when Amount is positive: BONUS when items were issued, CREDIT
/// otherwise. The employee count is added only for the wallet backend. The token is zero-padded to
/// six digits, so 42 prints as 000042.
/// </summary>
internal static string Text(RewardReceipt receipt){var lines=new List<string>{"THE COMPANY","INCENTIVE RECEIPT","------------------------",receipt.Item};if(receipt.Items>0)lines.Add("ITEMS ISSUED: "+receipt.Items);if(receipt.Amount>0){lines.Add((receipt.Items>0?"BONUS: ":"CREDIT: ")+receipt.Amount);lines.Add(receipt.Backend=="wallet"?"BM / EMPLOYEE":"SHIP CREDITS");if(receipt.Backend=="wallet")lines.Add("EMPLOYEES: "+receipt.Members);}lines.Add("QUOTA: "+receipt.Quota);lines.Add("TOKEN: "+receipt.Token.ToString("D6"));lines.Add("------------------------");lines.Add("SAFETY NOT GUARANTEED");return string.Join("\n",lines);}
/// <summary>
/// A new receipt id resets the text. It animates with the printer sound only if the printer was
/// already initialized and enabled on this tick and the last, so the first receipt appears fully
/// printed. The sheet is centered at Top minus half its visible length, so its top stays at the
/// slot. The 0.003 minimum keeps the scale above zero. Lines appear in proportion: 12 lines at
/// progress 0.5 show six. The text is rebuilt only when that count changes.
/// </summary>
internal void Tick(RewardReceipt receipt,bool valid){if(!valid){paper.SetActive(false);return;}bool enabled=NagroLoader.ReceiptPrinter.Value;var id=receipt?.Id??"";if(!initialized||ReceiptId!=id){bool animate=initialized&&enabled&&wasEnabled&&receipt!=null;initialized=true;ReceiptId=id;FullText=receipt==null?"":Text(receipt);lines=FullText.Split('\n');printedLines=-1;started=animate?Time.unscaledTimeAsDouble:double.NegativeInfinity;if(animate)audio.Play(audio.Printer,plugin.SoundVolume*.55f);}wasEnabled=enabled;if(!enabled){started=double.NegativeInfinity;paper.SetActive(false);return;}paper.SetActive(receipt!=null);if(receipt==null)return;float progress=Mathf.Clamp01((float)((Time.unscaledTimeAsDouble-started)/2.9));float visible=Mathf.Max(.003f,Length*progress);sheet.localPosition=new Vector3(.27f,Top-visible*.5f,.623f);sheet.localScale=new Vector3(.34f,visible,.003f);curl.localPosition=new Vector3(.27f,Top-visible,.628f);curl.gameObject.SetActive(progress>.08f);int shown=Mathf.Min(lines.Length,Mathf.FloorToInt(progress*lines.Length));if(shown!=printedLines){printedLines=shown;ink.text=string.Join("\n",lines,0,shown);}}}
