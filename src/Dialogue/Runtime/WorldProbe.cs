using PRIRONOR.Dialogue.Rules;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Dialogue.Runtime
{
    /*
     * Reads the world around a companion. None of this decides anything: it only says
     * what is there, and the rule engine decides what a companion says about it.
     */
    internal static class WorldProbe
    {
        /// <summary>
        /// The buffers are shared, so Enemies must not be called re-entrantly or from several
        /// threads. More than 64 colliders are cut off.
        /// </summary>
        private static readonly Collider[] Colliders = new Collider[64];
        private static readonly Character[] Seen = new Character[32];
        private static int _mask;
        private static readonly int RestingHash = "Resting".GetStableHashCode();

        private static int Mask
        {
            get
            {
                if (_mask == 0)
                {
                    // A mask of 0 means it is not computed yet, so it is looked up lazily on first
                    // use.
                    _mask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv");
                }
                return _mask;
            }
        }

        /* Hostiles the companion has sense of, each character counted once. */
        internal static int Enemies(Character c, float radius)
        {
            int n = Physics.OverlapSphereNonAlloc(c.transform.position, radius, Colliders, Mask, QueryTriggerInteraction.Ignore);
            int count = 0;
            for (int i = 0; i < n; i++)
            {
                Collider col = Colliders[i];
                // Slots are cleared as they are read, so the shared buffer holds no objects after
                // the call.
                Colliders[i] = null;
                if (col == null)
                {
                    continue;
                }

                Character t = col.GetComponentInParent<Character>();
                // A character with several colliders is counted once, through the Seen list.
                if (t == null || t == c || t.IsDead() || !BaseAI.IsEnemy(c, t) || Contains(count, t))
                {
                    continue;
                }

                /* Animals, and passive creatures that have neither a target nor an alert,
                   are not counted as enemies about. */
                if (t.GetBaseAI() is AnimalAI)
                {
                    continue;
                }

                MonsterAI m = t.GetBaseAI() as MonsterAI;
                if (m != null && m.m_passiveAggresive && m.GetTargetCreature() == null && !m.IsAlerted())
                {
                    continue;
                }

                // Past 32 distinct enemies the count stops growing, and later duplicates can no
                // longer be filtered.
                if (count < Seen.Length)
                {
                    Seen[count++] = t;
                }
            }
            for (int i = 0; i < count; i++)
            {
                Seen[i] = null;
            }
            return count;
        }

        private static bool Contains(int count, Character c)
        {
            for (int i = 0; i < count; i++)
            {
                if (Seen[i] == c)
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool InDanger(Character c, float radius)
        {
            return Enemies(c, radius) > 0;
        }

        /*
         * Whether any player is close enough to hear a line at all; without one the
         * observation is skipped.
         */
        internal static bool HasListeners(Vector3 pos, float radius)
        {
            List<Player> players = Player.GetAllPlayers();
            float r2 = radius * radius;
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null && (players[i].transform.position - pos).sqrMagnitude < r2)
                {
                    return true;
                }
            }
            return false;
        }

        internal static Player FindPlayer(long id)
        {
            if (id == 0L)
            {
                return null;
            }
            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] != null && all[i].GetPlayerID() == id)
                {
                    return all[i];
                }
            }
            return null;
        }

        /*
         * 0 clear, 1 wet, 2 freezing, as the current environment reports it.
         */
        internal static int Weather()
        {
            EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            if (env == null)
            {
                return 0;
            }
            if (env.m_isFreezing)
            {
                return 2;
            }
            return env.m_isWet ? 1 : 0;
        }

        internal static bool IsNight()
        {
            return EnvMan.instance != null && EnvMan.IsNight();
        }

        internal static float Wind()
        {
            return EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        }

        /* Sitting, or under the Resting status effect that fires, hearths and beds give. */
        internal static bool Resting(Player p)
        {
            SEMan sem = p.GetSEMan();
            return p.IsSitting() || (sem != null && sem.HaveStatusEffect(RestingHash));
        }

        /*
         * True while the local player has the inventory, the menu, the map, a text prompt,
         * the console or the chat open.
         */
        internal static bool LocalBusy()
        {
            return InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() ||
                   TextInput.IsVisible() || Console.IsVisible() ||
                   (Chat.instance != null && Chat.instance.HasFocus());
        }

        /*
         * A hash of the equipped armour (helmet, chest, legs, shoulder), stable until
         * something changes; 0 when no such piece is worn.
         */
        internal static int Gear(Player p)
        {
            Inventory inv = p.GetInventory();
            if (inv == null)
            {
                return 0;
            }
            // The hash starts at 17 and multiplies by 31 for each piece, so it depends on equip
            // order. If the hash comes out at exactly 17, it is reported as no armour (0).
            int h = 17;
            List<ItemDrop.ItemData> eq = inv.GetEquippedItems();
            for (int i = 0; i < eq.Count; i++)
            {
                ItemDrop.ItemData.ItemType t = eq[i].m_shared.m_itemType;
                if (t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest ||
                    t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder)
                {
                    h = h * 31 + eq[i].m_shared.m_name.GetStableHashCode();
                }
            }
            return h == 17 ? 0 : h;
        }

        internal static bool Worthy(Character c)
        {
            // A level above 1, or at least 60 max health, makes a fight worthy even without a
            // boss.
            return c != null && (c.IsBoss() || c.GetLevel() > 1 || c.GetMaxHealth() >= 60f);
        }
    }
}
