// Stand-in for Jotunn's fermenter conversions (the Magic part brews its potions with them): at world start, once the items are registered, each kept conversion goes into the Fermenter of its station.
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class ItemManager
    {
        internal void AddConversions()
        {
            foreach (var conversion in Conversions)
            {
                Fermenter fermenter = ZNetScene.instance?.GetPrefab(conversion.Config.Station)?.GetComponent<Fermenter>();
                ItemDrop from = ObjectDB.instance?.GetItemPrefab(conversion.Config.FromItem)?.GetComponent<ItemDrop>();
                ItemDrop to = ObjectDB.instance?.GetItemPrefab(conversion.Config.ToItem)?.GetComponent<ItemDrop>();
                if (fermenter == null || from == null || to == null || fermenter.m_conversion.Exists(c => c.m_from == from)) continue;
                fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = from, m_to = to, m_producedItems = conversion.Config.ProducedItems });
            }
        }
    }
}
