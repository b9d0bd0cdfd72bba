/*
 * Registers a grabbable recorder item with the game and sets up a hidden runtime object for the
 * trial system. Awake binds the config entries and builds a network prefab with physics, sound and
 * a scan node. It wires that prefab into an Item asset, lists it in the shop with a terminal info
 * page, and attaches TrialNet and TrialPresentation to a runtime object that survives scene loads.
 * TrialRecorder turns the holder's button presses into mode 0 or mode 1 requests to TrialNet.
 * RuntimeTrialPreview is a one-shot renderer that saves four PNG views of the arena and recorder,
 * then removes itself.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using TMPro;
using Unity.Netcode;
using UnityEngine;
namespace CrewTrials;

/// <summary>
/// LethalLib is a hard dependency because Awake calls its NetworkPrefabs and Items modules; the
/// second dependency is soft, so the plugin still loads without it.
/// </summary>
[BepInPlugin("zenbetia.crewtrials","Crew Trials","0.1.1"),BepInDependency("evaisa.lethallib"),BepInDependency("zenbetia.lethalai",BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin:BaseUnityPlugin
{
 internal static ManualLogSource Log;
 internal static GameObject RecorderPrefab;
 internal static ConfigEntry<bool> ShipRecorder,RenderPreview;
 internal static ConfigEntry<int> Duration,FailureDamage;
 void Awake()
 {
  Log=Logger;
  ShipRecorder=Config.Bind("Trials","ShipRecorder",true,"Ein Rekorder je Lobby im Schiff.");Duration=Config.Bind("Trials","DurationSeconds",240,"Zeit fuer alle drei Aufgaben (30-900 Sekunden).");FailureDamage=Config.Bind("Trials","FailureDamage",20,"Normaler Spielschaden bei Scheitern (0-50), nur fuer Teilnehmer.");RenderPreview=Config.Bind("Diagnostics","RenderPreview",false,"Nur eigene HDRP-Vorschaubilder im isolierten RuntimeProbe; kein Spieltest.");
  // Parent sync is off, so any reparenting, such as the one in TrialRecorder.OnNetworkSpawn,
  // happens locally on each client. DontDestroyWithOwner keeps the item when its owning client
  // leaves.
  var prefab=NetworkPrefabs.CreateNetworkPrefab("ZenbeTia.CrewTrials.Recorder.v1");prefab.layer=6;prefab.tag="PhysicsProp";var net=prefab.GetComponent<NetworkObject>();net.AutoObjectParentSync=false;net.DontDestroyWithOwner=true;
  var meshRoot=TrialVisuals.Recorder(prefab.transform);
  // The body is kinematic and has no gravity, so physics never moves the prop on its own. It is
  // also handed to the item as propBody.
  var rb=prefab.AddComponent<Rigidbody>();rb.isKinematic=true;rb.useGravity=false;
  var collider=prefab.AddComponent<BoxCollider>();collider.size=new Vector3(.35f,.215f,.165f);collider.center=new Vector3(0,.016f,.0075f);
  var source=prefab.AddComponent<AudioSource>();source.playOnAwake=false;source.spatialBlend=1;
  var scan=new GameObject("RecorderScanNode"){layer=22};scan.transform.SetParent(prefab.transform,false);
  // The scan trigger is slightly larger than the physical box. With the node settings below, it
  // shows from 0 to 18 units away, and only with line of sight.
  var scanCollider=scan.AddComponent<BoxCollider>();scanCollider.isTrigger=true;scanCollider.size=new Vector3(.35f,.22f,.17f);
  var node=scan.AddComponent<ScanNodeProperties>();node.headerText="Pruefungsrekorder";node.subText="LMB: Mondpruefung | Q/E: Pruefungsanlage";node.nodeType=0;node.minRange=0;node.maxRange=18;node.requiresLineOfSight=true;
  Item asset=ScriptableObject.CreateInstance<Item>();asset.name="CrewTrials_RecorderAsset";asset.itemName="Pruefungsrekorder";
  asset.spawnPrefab=prefab;asset.weight=1.06f;asset.twoHanded=false;asset.itemSpawnsOnGround=true;asset.canBeGrabbedBeforeGameStart=true;
  asset.requiresBattery=false;asset.syncUseFunction=false;asset.syncInteractLRFunction=false;asset.positionOffset=new Vector3(.06f,-.06f,.12f);asset.verticalOffset=.095f;asset.restingRotation=Vector3.zero;asset.automaticallySetUsingPower=false;
  asset.toolTips=new[]{"Mondpruefung starten : Hauptaktion","Pruefungsanlage betreten : Zweite Funktion","Erst landen. Nahe Crew nimmt teil. Reihenfolge, Bodenplatten, Ausgang. Notaus am roten Schalter."};asset.itemIcon=TrialVisuals.Icon();asset.creditsWorth=35;
  // Points the GrabbableObject fields at the objects built above. mainObjectRenderer is the first
  // MeshRenderer found under the visual root that TrialVisuals.Recorder returned.
  var recorder=prefab.AddComponent<TrialRecorder>();recorder.itemProperties=asset;recorder.grabbable=true;recorder.grabbableToEnemies=false;recorder.propBody=rb;recorder.propColliders=new[]{collider};recorder.mainObjectRenderer=meshRoot.GetComponentInChildren<MeshRenderer>();recorder.originalScale=Vector3.one;
  TerminalNode info=ScriptableObject.CreateInstance<TerminalNode>();info.name="CrewTrials_RecorderInfo";info.clearPreviousText=true;info.buyItemIndex=-1;
  info.displayText="\nPRUEFUNGSREKORDER\n\nHauptaktion: gemeinsame Pruefung auf dem aktuellen Mond.\nZweite Funktion: eigene Pruefungsanlage betreten.\n\nErst nach der Landung. Lebende Crew in 12m Naehe und\nim selben Bereich nimmt teil, bis zu 16 Personen.\n\nDrei Aufgaben: Blau, Rot, Gelb; Bodenplatten besetzen;\ngemeinsam am Ausgang sammeln. Uhr und Aufgaben\nstehen am Bildschirm. Roter Schalter bricht ab.\nScheitern verursacht normalen, einstellbaren Schaden.\n\nDies ist eine Anlage ueber den Rekorder, kein eigener\nEintrag im Mond-Terminal. Preis: 35 Credits.\n\n";
  // The shop price of 35 matches creditsWorth. RecorderPrefab is only assigned after registration
  // succeeds.
  Items.RegisterShopItem(asset,null,null,info,35);RecorderPrefab=prefab;
  // HideAndDontSave plus DontDestroyOnLoad keeps the runtime components alive and out of the
  // hierarchy across scene changes.
  var runtime=new GameObject("CrewTrials_Runtime");runtime.hideFlags=HideFlags.HideAndDontSave;Object.DontDestroyOnLoad(runtime);
  runtime.AddComponent<TrialNet>();
  runtime.AddComponent<TrialPresentation>();
  // This entry is bound inline and not stored. When it is true, runInBackground keeps Update
  // running while the window is unfocused.
  if(Config.Bind("Diagnostics","RuntimeProbe",false,"Nur isolierte lokale Komponentenpruefung; kein Spielstart/Transport.").Value){Application.runInBackground=true;runtime.AddComponent<RuntimeTrialProbe>();}
  Log.LogInfo("Crew Trials0.1.1: eigener Rekorder mit Scanner-Markierung und Laufzeit registriert.");
 }
}

public sealed class TrialRecorder:GrabbableObject
{
 /// <summary>
 /// The earliest Time.time at which Use will accept another request.
 /// </summary>
 float next;
 public bool AiSafeToTest=>false;
 public void Awake(){gameObject.hideFlags=HideFlags.None;}
 /// <summary>
 /// Sets the holder's equippedUsableItemQE flag, but only on the owning client and only while the
 /// item is held.
 /// </summary>
 public override void SetControlTipsForItem(){base.SetControlTipsForItem();if(IsOwner&&playerHeldBy!=null)playerHeldBy.equippedUsableItemQE=true;}
 /// <summary>
 /// An unheld recorder that spawns inside shipBounds is flagged as in the ship and parented to
 /// elevatorTransform, keeping its world position. Because parent sync is off, each client does
 /// this for itself. Registration with TrialNet happens in every case.
 /// </summary>
 public override void OnNetworkSpawn(){base.OnNetworkSpawn();var start=StartOfRound.Instance;if(!isHeld&&start?.shipBounds!=null&&start.shipBounds.bounds.Contains(transform.position)){isInElevator=true;isInShipRoom=true;transform.SetParent(start.elevatorTransform,true);}TrialNet.Register(this);}
 /// <summary>
 /// Unregisters before the base despawn runs.
 /// </summary>
 public override void OnNetworkDespawn(){TrialNet.Unregister(this);base.OnNetworkDespawn();}
 /// <summary>
 /// Only the press starts a request; the release call (buttonDown false) is ignored.
 /// </summary>
 public override void ItemActivate(bool used,bool buttonDown=true){if(buttonDown)Use(0);}
 /// <summary>
 /// The direction is ignored, so both Q and E send mode 1.
 /// </summary>
 public override void ItemInteractLeftRight(bool right)=>Use(1);
 /// <summary>
 /// Example: an accepted use at Time.time 10.0 sets next to 12.0, a press at 11.5 is dropped, and a
 /// press at 12.0 goes through. The cooldown is set before the request, so it applies however
 /// TrialNet handles it.
 /// </summary>
 void Use(int mode){if(!IsOwner||playerHeldBy==null||isPocketed||!isHeld||Time.time<next)return;next=Time.time+2;TrialNet.Request(this,mode);}
}

/// <summary>
/// Layer 30 isolates the preview lights, camera and volume. origin places the studio far from
/// normal play space. view counts the captures from 0 to 3.
/// </summary>
public sealed class RuntimeTrialPreview:MonoBehaviour{const int Layer=30;GameObject studio;TrialArena arena;Camera camera;RenderTexture target;Texture2D pixels;UnityEngine.Rendering.VolumeProfile profile;UnityEngine.Rendering.HighDefinition.Exposure exposure;readonly Vector3 origin=new(12000,500,12000);int view;int nextFrame;bool ready;string folder;
 /// <summary>
 /// The first call does Setup and Select and then returns. Later calls wait until nextFrame, then
 /// copy the render texture into pixels and restore the previously active texture. range is the
 /// maximum minus the minimum of r+g+b over all pixels. A flat background-only image gives 0, which
 /// is under 30, so it throws and ends in Cleanup.
 /// </summary>
 public void Update(){try{if(!ready){Setup();Select();ready=true;return;}if(Time.frameCount<nextFrame)return;var old=RenderTexture.active;try{RenderTexture.active=target;pixels.ReadPixels(new Rect(0,0,target.width,target.height),0,0);pixels.Apply();}finally{RenderTexture.active=old;}var pixelData=pixels.GetPixels32();int range=System.Linq.Enumerable.Max(pixelData,c=>c.r+c.g+c.b)-System.Linq.Enumerable.Min(pixelData,c=>c.r+c.g+c.b);if(range<30)throw new System.InvalidOperationException("Uniform preview");
  // Views 0 to 2 are the three arena rooms and view 3 is the recorder. After the fourth save, view
  // reaches 4 and the component cleans up; otherwise the next view is framed.
  string name=view==0?"Pruefungsraum-I":view==1?"Pruefungsraum-II":view==2?"Pruefungsraum-III":"Pruefungsrekorder";System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder,name+".png"),ImageConversion.EncodeToPNG(pixels));Plugin.Log.LogInfo("TrialPreview saved "+name+", native HDRP range="+range);if(++view==4){Plugin.Log.LogInfo("TrialPreview PASS: four native own-geometry artifacts; lighting is a preview setup, no lobby.");Cleanup();}else Select();}
 catch(System.Exception exception){Plugin.Log.LogWarning("TrialPreview unavailable: "+exception);Cleanup();}}
 void Setup(){folder=System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath,"qa-renders");System.IO.Directory.CreateDirectory(folder);studio=new GameObject("CrewTrials_PreviewStudio");studio.transform.position=origin;
  // The arena is shown in the Exit phase, and every InteractTrigger is disabled so the preview
  // geometry cannot be interacted with.
  arena=new TrialArena();arena.Build(true,origin,false);arena.Apply(TrialPhase.Exit);foreach(var trigger in arena.Root.GetComponentsInChildren<InteractTrigger>())trigger.enabled=false;
  var lightObject=new GameObject("preview_fill");lightObject.transform.SetParent(studio.transform,false);lightObject.transform.rotation=Quaternion.Euler(35,-25,0);var light=lightObject.AddComponent<Light>();light.type=LightType.Directional;light.cullingMask=1<<Layer;lightObject.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>().intensity=1500;
  var go=new GameObject("preview_camera");go.transform.SetParent(studio.transform,false);camera=go.AddComponent<Camera>();camera.fieldOfView=66;camera.nearClipPlane=.03f;camera.farClipPlane=40;camera.aspect=16f/9;camera.cullingMask=1<<Layer;camera.clearFlags=CameraClearFlags.SolidColor;camera.backgroundColor=new Color(.025f,.035f,.025f);
  // Reuses existing HDRP camera data when present. volumeLayerMask limits volume influence to the
  // preview volume on Layer.
  var hd=go.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>()??go.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();hd.volumeLayerMask=1<<Layer;hd.clearColorMode=UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.ClearColorMode.Color;hd.backgroundColorHDR=camera.backgroundColor;
  // A local volume with an 80-unit trigger box around the studio forces fixed exposure 6, and its
  // priority of 1000 wins over other volumes.
  var volume=new GameObject("preview_exposure");volume.transform.SetParent(studio.transform,false);var box=volume.AddComponent<BoxCollider>();box.isTrigger=true;box.size=new Vector3(80,80,80);var post=volume.AddComponent<UnityEngine.Rendering.Volume>();post.priority=1000;post.isGlobal=false;profile=ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();post.sharedProfile=profile;exposure=profile.Add<UnityEngine.Rendering.HighDefinition.Exposure>(true);exposure.mode.Override(UnityEngine.Rendering.HighDefinition.ExposureMode.Fixed);exposure.fixedExposure.Override(6f);
  // This must run after the arena is built so its children are moved onto Layer too.
  foreach(var transform in studio.GetComponentsInChildren<Transform>(true))transform.gameObject.layer=Layer;foreach(var transform in arena.Root.GetComponentsInChildren<Transform>(true))transform.gameObject.layer=Layer;
  // 960x540 matches the camera's 16:9 aspect, and pixels has the same size so ReadPixels fills it
  // exactly.
  target=new RenderTexture(960,540,24,RenderTextureFormat.ARGB32);target.Create();camera.targetTexture=target;pixels=new Texture2D(960,540,TextureFormat.RGB24,false);}
 /// <summary>
 /// Each room view moves the camera 10 units along z. For example, view 1 sits at z 11.7 and looks
 /// at z 18. The recorder view hides the arena, relayers the new model and raises exposure to 8.
 /// Waiting 6 frames lets the new framing render before capture.
 /// </summary>
 void Select(){if(view<3){camera.transform.position=origin+new Vector3(.7f,1.65f,1.7f+view*10);camera.transform.LookAt(origin+new Vector3(0,1.2f,8+view*10));}else{arena.Root.SetActive(false);var recorder=TrialVisuals.Recorder(studio.transform);recorder.transform.localPosition=new Vector3(0,1,0);foreach(var transform in recorder.GetComponentsInChildren<Transform>(true))transform.gameObject.layer=Layer;camera.transform.position=origin+new Vector3(.42f,1.3f,.65f);camera.transform.LookAt(origin+Vector3.up);exposure.fixedExposure.Override(8f);}nextFrame=Time.frameCount+6;}
 /// <summary>
 /// Destroying studio also removes the light, camera, volume and preview recorder. Destroying this
 /// component stops Update.
 /// </summary>
 void Cleanup(){if(camera!=null)camera.targetTexture=null;arena?.Clear();if(studio!=null)Object.Destroy(studio);if(target!=null){target.Release();Object.Destroy(target);}if(pixels!=null)Object.Destroy(pixels);if(profile!=null)Object.Destroy(profile);Object.Destroy(this);}
}
