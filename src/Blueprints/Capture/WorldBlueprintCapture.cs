/*
 * Fills a caller's list with blueprint pieces for networked world objects inside a capture volume,
 * storing each position and rotation relative to that volume. It scans every active ZNetView and
 * skips characters, item drops and objects whose prefab cannot be resolved. Trees are kept only on
 * request, and other objects only if they carry a Piece or their prefab name is in a fixed set.
 * Any exception, including the 4000-piece limit, empties the list before it is rethrown, so
 * callers never see a partial capture.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Construction;
using UnityEngine;
namespace PRIRONOR.Blueprints.Capture {
 internal static class WorldBlueprintCapture {
  /// <summary>
  /// Prefab names captured even when the object has no Piece component, compared with ordinal,
  /// case-sensitive matching.
  /// </summary>
  private static readonly HashSet<string> Structures=new HashSet<string>(StringComparer.Ordinal){
   "MT_PortalGremio","MT_CirculoAntiguo","MT_Banco","MT_BuzonGremio",
   "MT_PuestoMercadoGremio","MT_TiendaArmasGremio","MT_PuestoPergaminos","MT_Gremio_barril",
   "MT_Guild_Outpost_Banner_v2","MT_Guild_Camp_Banner_v2","MT_Guild_Mission_Board_v2","MT_Guild_Camp_Gate_v2"};
  internal static void Capture(CaptureVolume volume,bool includeTrees,List<BlueprintPiece> result) {
   if (result==null) throw new ArgumentNullException("result");
   result.Clear();
   try {
    ZNetScene scene=ZNetScene.instance;
    if (scene==null) throw new InvalidOperationException("blueprint_world_missing");
    foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) {
     if (view==null || !view.isActiveAndEnabled || !volume.Contains(view.transform.position)) continue;
     ZDO zdo=view.GetZDO();
     if (zdo==null || view.GetComponentInParent<Character>()!=null || view.GetComponent<ItemDrop>()!=null) continue;
     GameObject prefab=scene.GetPrefab(zdo.GetPrefab());
     if (prefab==null) continue;
     string id=prefab.name;
     Piece piece=view.GetComponent<Piece>();
     bool tree=view.GetComponent<TreeBase>()!=null;
     // Trees depend only on includeTrees, even if they also carry a Piece; non-trees need a Piece
     // or a listed name.
     if (tree ? !includeTrees : (piece==null && !Structures.Contains(id))) continue;
     if (result.Count>=4000)
      throw new InvalidOperationException("blueprint_too_large");
     Vector3 local=volume.ToLocal(view.transform.position);
     // Rotation is stored relative to the volume's yaw, so rotating the whole volume leaves the
     // stored rotations unchanged.
     Quaternion localRotation=volume.InverseRotation*view.transform.rotation;
     Vector3 scale=view.transform.lossyScale;
     // Only signs keep info: the ZDO "text" value passed through SafeText, with an empty string
     // for everything else.
     string info=view.GetComponent<Sign>()==null?string.Empty:BlueprintRules.SafeText(zdo.GetString("text",string.Empty));
     // Objects without a Piece are filed under "Misc".
     result.Add(new BlueprintPiece{ PrefabId=id,
      Category=piece==null?"Misc":piece.m_category.ToString(), Info=info,
      Px=local.x,Py=local.y,Pz=local.z, Rx=localRotation.x,Ry=localRotation.y,Rz=localRotation.z,Rw=localRotation.w,
      Sx=scale.x,Sy=scale.y,Sz=scale.z});
    }
   } catch { result.Clear(); throw; }
  }
 }
}
