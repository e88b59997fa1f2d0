/*
 * Keeps a static set of instance ids for every VisEquipment whose GameObject carries this
 * component, so Owns can test one without a component lookup. An id is added in Awake and removed
 * in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.SevenPowers
{
  public class PowerOwnModel : MonoBehaviour
  {
    private static readonly HashSet<int> Equipment = new HashSet<int>();

    private int _equipmentId;

    internal static bool Owns(VisEquipment equipment)
    {
      return Equipment.Count > 0 && equipment != null && Equipment.Contains(equipment.GetInstanceID());
    }

    private void Awake()
    {
      VisEquipment equipment = GetComponent<VisEquipment>();
      if (equipment == null)
      {
        return;
      }
      _equipmentId = equipment.GetInstanceID();
      Equipment.Add(_equipmentId);
    }

    private void OnDestroy()
    {
      // _equipmentId stays 0 when Awake found no VisEquipment, so there is nothing to remove.
      if (_equipmentId != 0)
      {
        Equipment.Remove(_equipmentId);
      }
    }
  }
}
