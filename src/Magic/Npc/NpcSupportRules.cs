using System;
using System.Collections.Generic;

namespace PRIRONOR.Magic.Npc
{
    // Rangos de soporte de los NPC: qué hechizo de apoyo lanza cada uno y cuándo.
    internal static class NpcSupportRules
    {
        // Umbrales de curación (fracción de vida) y número de heridos que justifica una curación grupal.
        public const float Wounded = 0.7f;
        public const float Critical = 0.4f;
        public const int GroupWoundedCount = 2;

        // Entrada del catálogo de apoyo.
        public sealed class Spell
        {
            public string Id;
            public int Rank;
            public Kind Kind;
            public float Cooldown;
            public bool SingleTarget;
    }


        // Rango de hechizo de apoyo del NPC según su grado: por debajo de 2 no pasa del rango 0,
        // de 2 en adelante sube hasta 2, el grado 6 da 4 y desde el 7 el máximo (5).
        public static int MagicRank(int rank)
        {
            // Rank 7 and up maps to 5 and rank 6 to 4. Below 2 the result is 0, and ranks 2 to 5
            // give min(rank - 1, 2). So rank 2 gives 1, rank 3 gives 2, and ranks 4 and 5 also
            // stop at 2.
            if (rank >= 7) return 5;
            if (rank == 6) return 4;
            if (rank < 2) return 0;
            return Math.Min(rank - 1, 2);
        }

        // Un capitán no pasa del rango 2 de apoyo.
        public static int CaptainRank(int worldStage) { return Math.Min(MagicRank(worldStage), 2); }

        // Los tres GODs de apoyo, en orden de importancia descendente. No siguen la escalera de
        // rangos del catálogo.
        public static readonly string[] GodSupport = { "renacer", "purga_absoluta", "fortaleza_divina" };
        public static bool IsGodSupport(string id) { return Array.IndexOf(GodSupport, id) >= 0; }

        public static Spell Find(string id)
        {
            for (int i = 0; i < Spells.Length; i++) if (Spells[i].Id == id) return Spells[i];
            return null;
        }
        public static float CooldownOf(string id) { Spell s = Find(id); return s == null ? 0f : s.Cooldown; }
        /// <summary>
        /// piel_piedra has no base life in the table but still counts as a barrier, so it shares
        /// the twenty-second delay.
        /// </summary>
        public static bool IsBarrier(string id) { return BarrierBaseLife(id) > 0f || id == "piel_piedra"; }

        private static float BarrierBaseLife(string id)
        {
            switch (id)
            {
                case "escudo_menor": return 100f;
                case "escudo_grupo": return 150f;
                case "barrera_sagrada": return 400f;
                case "aura_sagrada": return 150f;
                default: return 0f;
            }
        }

        // La barrera del hechizo y la vida que realmente paga el NPC al recibirla son la misma cifra.
        public static float BarrierCapacity(string id, float power)
        {
            float baseLife = BarrierBaseLife(id);
            // Base life is a floor: the scaled life can raise the capacity but never drop it below
            // the table value. Ids without a base start from 0.
            return Math.Max(baseLife, PRIRONOR.Magic.Definitions.BarrierDurabilityRules.Life(baseLife, power));
        }

        // Las barreras comparten reparto: al lanzar una, las demás se retrasan veinte segundos.
        public const float BarrierSharedCooldown = 20f;

        // Registra un lanzamiento aceptado en el cooldown autoritativo.
        public static void RecordCast(IDictionary<string, float> readyAt, string id, float now)
        {
            // Unknown ids and a null table are ignored, so GOD ids are never recorded here.
            if (readyAt == null || Find(id) == null) return;
            // Casting any barrier pushes every barrier to at least now + 20. The cast spell is
            // then delayed by its own cooldown. Delay only ever moves a deadline later, so
            // escudo_menor (cooldown 20) cast at now = 100 ends up ready at 120, and
            // barrera_sagrada (cooldown 40) would end up ready at 140.
            if (IsBarrier(id))
                for (int i = 0; i < Spells.Length; i++)
                    if (IsBarrier(Spells[i].Id)) Delay(readyAt, Spells[i].Id, now + BarrierSharedCooldown);
            // Spells with no cooldown get a deadline of now. Since the check is now < ready, they
            // are ready again at once.
            Delay(readyAt, id, now + CooldownOf(id));
        }

        private static void Delay(IDictionary<string, float> readyAt, string id, float deadline)
        {
            float current;
            // A deadline is only raised, never lowered, so a shorter shared delay cannot shorten a
            // longer cooldown that is already running.
            if (!readyAt.TryGetValue(id, out current) || current < deadline) readyAt[id] = deadline;
        }
        public static bool SingleTarget(string id) { Spell s = Find(id); return s != null && s.SingleTarget; }

        // Efecto visual que identifica cada hechizo de apoyo; un id desconocido se devuelve tal cual.
        public static string EffectOf(string id)
        {
            switch (id)
            {
                case "escudo_menor": case "escudo_grupo": case "aura_sagrada": return "shield";
                case "curar": case "curacion_mayor": case "curacion_total": case "curacion_area": case "santuario": return "heal";
                case "antidoto": case "purificacion_area": return "cleanse";
                case "regeneracion": return "regeneration";
                case "barrera_sagrada": return "sacred_barrier";
                case "resistencia": return "resistance";
                case "piel_piedra": return "stone_skin";
                case "renacer": return "rebirth";
                case "purga_absoluta": return "cleanse";
                case "fortaleza_divina": return "fortress";
                default: return id;
            }
        }

        // Tipos de apoyo.
        public enum Kind { SingleHeal, GroupHeal, Cleanse, Protection }

        // Catálogo en orden ascendente de rango por tipo de apoyo. Entre hechizos del mismo rango
        // gana el primero. Los GODs no entran aquí.
        public static readonly Spell[] Spells =
        {
            new Spell { Id = "curar", Rank = 0, Kind = Kind.SingleHeal, SingleTarget = true },
            new Spell { Id = "antidoto", Rank = 0, Kind = Kind.Cleanse, SingleTarget = true },
            new Spell { Id = "escudo_menor", Rank = 0, Kind = Kind.Protection, Cooldown = 20f, SingleTarget = true },
            new Spell { Id = "curacion_mayor", Rank = 1, Kind = Kind.SingleHeal, SingleTarget = true },
            new Spell { Id = "curacion_area", Rank = 2, Kind = Kind.GroupHeal, Cooldown = 8f },
            new Spell { Id = "escudo_grupo", Rank = 2, Kind = Kind.Protection, Cooldown = 45f },
            new Spell { Id = "resistencia", Rank = 2, Kind = Kind.Protection, Cooldown = 120f },
            new Spell { Id = "regeneracion", Rank = 3, Kind = Kind.SingleHeal, Cooldown = 20f, SingleTarget = true },
            new Spell { Id = "purificacion_area", Rank = 3, Kind = Kind.Cleanse, Cooldown = 15f },
            new Spell { Id = "barrera_sagrada", Rank = 3, Kind = Kind.Protection, Cooldown = 40f },
            new Spell { Id = "piel_piedra", Rank = 3, Kind = Kind.Protection, Cooldown = 60f, SingleTarget = true },
            new Spell { Id = "curacion_total", Rank = 4, Kind = Kind.GroupHeal, Cooldown = 60f },
            new Spell { Id = "aura_sagrada", Rank = 4, Kind = Kind.Protection, Cooldown = 60f },
            new Spell { Id = "santuario", Rank = 5, Kind = Kind.GroupHeal, Cooldown = 90f },
        };

        // Hechizo disponible de mayor rango del tipo pedido.
        public static string Best(Kind kind, int rank, IDictionary<string, float> readyAt, float now, ICollection<string> blocked = null)
        { return Choose(kind, rank, readyAt, now, false, blocked); }

        // La bendición que el combatiente se lanza a sí mismo escoge por separado, acotada a las de
        // un solo objetivo.
        public static string BestSelf(int rank, IDictionary<string, float> readyAt, float now, ICollection<string> blocked = null)
        { return Choose(Kind.Protection, rank, readyAt, now, true, blocked); }

        private static string Choose(Kind kind, int rank, IDictionary<string, float> readyAt, float now, bool singleOnly, ICollection<string> blocked)
        {
            // bestRank starts at -1 so that a rank-0 spell can win.
            string best = null; int bestRank = -1;
            for (int i = 0; i < Spells.Length; i++)
            {
                Spell spell = Spells[i];
                if (spell.Kind != kind || (singleOnly && !spell.SingleTarget) ||
                    spell.Rank > rank || spell.Rank <= bestRank) continue;
                float ready;
                // A spell with no readyAt entry counts as ready. It is held back only while now is
                // strictly below its deadline.
                if (readyAt != null && readyAt.TryGetValue(spell.Id, out ready) && now < ready) continue;
                if (blocked != null && blocked.Contains(spell.Id)) continue;
                best = spell.Id; bestRank = spell.Rank;
            }
            return best;
        }

        // Ciclo de soporte de un NPC:
        // 1. Si hay un aliado crítico, usa curar o una curación fuerte.
        // 2. Si hay dos o más heridos, usa curación grupal; si no, cura directo.
        // 3. Si hay veneno o quemadura y nadie está crítico, lanza antídoto o purificación.
        // 4. Si está en combate y hay amenaza cerca, pone escudo, barrera o protección.
        public static string Decide(int rank, int wounded, bool critical, int ailments, bool inCombat, IDictionary<string, float> readyAt, float now, ICollection<string> blocked = null, int threatened = 2)
        {
            // A critical flag alone triggers nothing unless someone is also wounded. If no single
            // heal is ready, this falls through to the group heal.
            if (critical && wounded > 0) { string heal = Best(Kind.SingleHeal, rank, readyAt, now, blocked); if (heal != null) return heal; }
            if (wounded >= GroupWoundedCount) { string heal = Best(Kind.GroupHeal, rank, readyAt, now, blocked); if (heal != null) return heal; }
            if (wounded > 0) { string heal = Best(Kind.SingleHeal, rank, readyAt, now, blocked); if (heal != null) return heal; }
            // While someone is critical, ailments are ignored, and a critical ally with no heal
            // available blocks cleansing too.
            if (ailments > 0 && !critical) { string cleanse = Best(Kind.Cleanse, rank, readyAt, now, blocked); if (cleanse != null) return cleanse; }
            // threatened defaults to 2, so a caller that omits it allows group protections.
            if (!inCombat || threatened <= 0) return null;
            // Con menos de dos amenazados, las protecciones de grupo quedan fuera.
            ICollection<string> group = blocked;
            if (threatened < 2)
            {
                // The caller's blocked set is copied rather than changed. A null blocked set
                // starts the copy empty.
                HashSet<string> stricter = new HashSet<string>(blocked ?? new string[0]);
                for (int i = 0; i < Spells.Length; i++)
                    if (Spells[i].Kind == Kind.Protection && !Spells[i].SingleTarget) stricter.Add(Spells[i].Id);
                group = stricter;
            }
            return Best(Kind.Protection, rank, readyAt, now, group);
        }

        // Reserva breve y con propietario por (objetivo, efecto): mientras dura, solo el lanzador que
        // la creó puede renovarla; los demás reciben false sin tocar el reloj.
        public sealed class Claims
        {
            public const float Hold = 3f;
            private readonly Dictionary<string, float> _until = new Dictionary<string, float>();
            private readonly Dictionary<string, long> _owner = new Dictionary<string, long>();
            /// <summary>
            /// The key joins target and effect with "|". Effect names are expected not to contain
            /// that separator.
            /// </summary>
            private static string Key(long target, string effect) { return target + "|" + effect; }
            public bool IsClaimed(long target, string effect, long caster, float now)
            {
                string key = Key(target, effect); float until; long owner;
                // A claim past its deadline, or one held by the same caster, never blocks. A
                // caster can therefore renew its own claim by calling TryClaim again.
                return _until.TryGetValue(key, out until) && now < until &&
                       _owner.TryGetValue(key, out owner) && owner != caster;
            }
            public bool TryClaim(long target, string effect, long caster, float now, float hold = Hold)
            {
                if (IsClaimed(target, effect, caster, now)) return false;
                string key = Key(target, effect);
                _until[key] = now + hold;
                _owner[key] = caster;
                return true;
            }
            public void Prune(float now)
            {
                // Entries are only swept once there are at least 64. Below that, stale keys stay
                // but are ignored by the time check.
                if (_until.Count < 64) return;
                List<string> stale = new List<string>();
                foreach (KeyValuePair<string, float> e in _until) if (now >= e.Value) stale.Add(e.Key);
                for (int i = 0; i < stale.Count; i++) { _until.Remove(stale[i]); _owner.Remove(stale[i]); }
            }
        }
    }
}
