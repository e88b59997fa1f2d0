/*
 * BepInEx entry point that registers the blueprint construction provider and a local catalog with
 * the MT Foundation world construction service, and hosts the library window when graphics exist.
 * Awake creates the provider and, unless the game runs headless, calls Tr.Load and adds a disabled
 * window. Start destroys the window if the separate builder plugin is loaded. OnEnable registers
 * and enables everything, and OnDisable disables it and disposes both registrations.
 */
using System; using System.IO;
using BepInEx; using BepInEx.Bootstrap; using Jotunn.Utils;
using PRIRONOR.Blueprints.Localization; using PRIRONOR.Blueprints.Placement; using PRIRONOR.Blueprints.UI;
using PRIRONOR.Foundation.Public.Construction; using PRIRONOR.Foundation.Kernel;
using UnityEngine;
namespace PRIRONOR.Blueprints.Kernel {
 /// <summary>
 /// Every peer must run this mod, with versions that match at least to the minor number.
 /// </summary>
 [BepInPlugin(Guid,"MT Blueprints",Version)][BepInDependency("com.jotunn.jotunn","2.30.2")]
 [BepInDependency("elriren.mt.foundation","0.2.113")]
 [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
 public sealed class MTBlueprintsPlugin : BaseUnityPlugin {
  public const string Guid="elriren.mt.blueprints"; public const string Version="0.4.5";
  private BlueprintConstructionProvider _provider; private IDisposable _registration;
  private IDisposable _catalog;
  private BlueprintLibraryWindow _window;
  private void Awake() {
   _provider=gameObject.AddComponent<BlueprintConstructionProvider>();
   // Dedicated `-batchmode` and `-nographics` leave no window resources.
   if (Application.isBatchMode || SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null) return;
   Tr.Load(); _window=gameObject.AddComponent<BlueprintLibraryWindow>(); _window.enabled=false;
  }
  private void Start() {
   // The window is non-null only with graphics; removing it here leaves the provider and catalog
   // registered.
   if (_window!=null && Chainloader.PluginInfos.ContainsKey("elriren.mt.builder")) {
    Logger.LogWarning("MT.Builder is now part of MT.Blueprints: delete BepInEx/plugins/MT.Builder.");
    UnityEngine.Object.Destroy(_window); _window=null;
   }
  }
  private void OnEnable() {
   IWorldConstructionService service;
   // Foundation must already expose the service; otherwise enabling throws before anything is
   // registered.
   if (!MTFoundationPlugin.TryGetWorldConstruction(out service))
    throw new InvalidOperationException("MT Foundation construction service is unavailable.");
   _provider.enabled=true; _registration=service.RegisterProvider(_provider);
   // Local blueprints are read from the PRIRONOR/planos folder under the BepInEx config path.
   _catalog=service.RegisterCatalog(new ConstructionCatalog("blueprints.local",null,null,
    Path.Combine(Paths.ConfigPath,"PRIRONOR","planos"), null));
   // The window gets the service before it is enabled, so it never runs without one.
   if (_window!=null) { _window.Initialize(service); _window.enabled=true; }
  }
  private void OnDisable() {
   if (_provider!=null) _provider.enabled=false;
   // Both registrations are disposed and cleared, so a later OnEnable registers again without
   // holding stale handles.
   if (_window!=null) _window.enabled=false; _registration?.Dispose(); _registration=null;
   _catalog?.Dispose(); _catalog=null;
  }
 }
}
