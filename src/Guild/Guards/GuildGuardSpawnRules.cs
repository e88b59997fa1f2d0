/*
 * A small capture rule, plus the guild master's per-instance behaviour. On start, the master loads
 * its rank from the network object, or rolls one and saves it when it owns the object, and sets a
 * rank title. Each frame, an S-rank master that owns the object and has a live target counts down
 * a cooldown. When the cooldown runs out and the target is 2 to 15 units away, it faces the
 * target, shouts a phrase, plays a sword presentation and raycast-damages the first enemy hit.
 */
using System;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Guild.Guards {
    internal static class GuildGuardSpawnRules {
        internal static bool ShouldCapture(bool hasValidNetworkView, bool alreadyCaptured) {
            // Capture happens only once, and only for an object with a valid network view.
            return hasValidNetworkView && !alreadyCaptured;
        }
    }

    public sealed class GuildMasterBehaviour : UnityEngine.MonoBehaviour {
        /// <summary>
        /// These values are the integers stored in the ZDO; a saved value outside 4 to 6 counts as
        /// unassigned.
        /// </summary>
        public enum MasterRank { B = 4, A = 5, S = 6 }

        private Character _character;
        private MonsterAI _ai;
        private ZNetView _nview;
        
        /// <summary>
        /// Starts at 0, so the technique fires on the first frame a target is in range.
        /// </summary>
        private float _techniqueCooldown;
        private bool _initialized;

        /// <summary>
        /// S stays the rank when there is no valid network view to load or save one.
        /// </summary>
        private MasterRank _rank = MasterRank.S;
        public MasterRank Rank { get { return _rank; } }

        public bool KnowsSwordTechnique { get { return _rank == MasterRank.S; } }

        private const string ZdoRankKey = "mt_guild_master_rank";
        private const string ZdoTechniqueKey = "mt_guild_master_tech";

        private void Awake() {
            _character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
        }

        private void Start() {
            InitializeRank();
        }

        private void InitializeRank() {
            // The flag makes initialization run only once.
            if (_initialized) return;
            _initialized = true;

            string baseName;
            if (_nview != null && _nview.IsValid()) {
                var zdo = _nview.GetZDO();
                // -1 marks a ZDO that has no rank yet.
                int savedRank = zdo.GetInt(ZdoRankKey, -1);
                if (savedRank < 4 || savedRank > 6) {
                    // Assign new rank
                    float roll = UnityEngine.Random.value;
                    // A roll below 0.10 gives B (10%), below 0.50 gives A (40%), and otherwise S
                    // (50%).
                    if (roll < 0.10f) _rank = MasterRank.B;
                    else if (roll < 0.50f) _rank = MasterRank.A;
                    else _rank = MasterRank.S;

                    // Only the owner saves the roll; a non-owner keeps its local roll without
                    // writing it.
                    if (_nview.IsOwner()) {
                        zdo.Set(ZdoRankKey, (int)_rank);
                        // The technique flag is stored next to the rank and is true only for S;
                        // this class itself reads back only the rank.
                        zdo.Set(ZdoTechniqueKey, _rank == MasterRank.S);
                    }
                } else {
                    _rank = (MasterRank)savedRank;
                }
            }

            // The enum name serves as the letter, so rank A is titled "Maestro (Rango A)".
            baseName = _rank.ToString();

            if (_character != null) {
                string masterName = _rank == MasterRank.S ? "Gran Maestro (Rango S)" : "Maestro (Rango " + baseName + ")";
                _character.m_name = masterName;
            }
        }

        private void Update() {
            // Only a living S-rank master with a MonsterAI ever attempts the technique.
            if (_character == null || _character.IsDead() || _ai == null || !KnowsSwordTechnique) return;

            // Only the owner of the network object runs the technique
            if (_nview != null && !_nview.IsOwner()) return;

            var target = _ai.GetTargetCreature();
            if (target == null || target.IsDead()) return;

            // The cooldown counts down only on frames where there is a live target.
            _techniqueCooldown -= UnityEngine.Time.deltaTime;
            if (_techniqueCooldown <= 0f) {
                float distSq = (target.transform.position - transform.position).sqrMagnitude;
                // Squared bounds of 4 and 225 mean 2 to 15 units. Out of range, the cooldown stays
                // at or below zero, so the technique fires as soon as the target comes into range,
                // and is then delayed 8 to 13 seconds.
                if (distSq > 4f && distSq < 225f) {
                    ExecuteSwordTechnique(target);
                    _techniqueCooldown = UnityEngine.Random.Range(8f, 13f);
                }
            }
        }

        private void ExecuteSwordTechnique(Character target) {
            if (target == null) return;

            // Face target immediately.
            var character = _character;
            // The same normalized direction is used to turn the master, for the presentation and
            // for the damage ray.
            Vector3 facing = (target.transform.position - transform.position).normalized;
            character?.SetLookDir(facing, 0f);

            // Display teaching text bubble
            string[] phrases = {
                "¡Tajo de Luz del Dios de la Espada!",
                "¡Corte de Viento Silencioso!",
                "¡Estilo del Dios del Agua: Estocada Fluyente!",
                "¡Ira del Norte!"
            };
            // The integer Random.Range excludes its upper bound, so the index is 0 to 3.
            string phrase = phrases[UnityEngine.Random.Range(0, phrases.Length)];
            Chat.instance?.SetNpcText(gameObject, UnityEngine.Vector3.up * 2.2f, 25f, 3.5f,
                _character.GetHoverName(), phrase, false);

            // If the named long-sword presentation cannot be played, a generic weapon gesture is
            // tried instead.
            if (_character is Humanoid humanoid
                && !PRIRONOR.Foundation.Public.Presentation.HumanoidCombatPresentationRegistry.TryPresent(humanoid, "long_sword_light", facing)) {
                PRIRONOR.Foundation.Public.Presentation.HumanoidCombatPresentationRegistry
                    .TryPlayWeaponGesture(humanoid);
            }

            // Direct hit check along a raycast in the facing direction
            if (Physics.Raycast(transform.position + Vector3.up * 1.4f, facing, out RaycastHit hit, 16f)) {
                Character hitChar = hit.collider.GetComponentInParent<Character>();
                // Damage applies only to a character other than the master itself that BaseAI
                // counts as its enemy.
                if (hitChar != null && hitChar != _character && BaseAI.IsEnemy(_character, hitChar)) {
                    // One hit deals 95 slash, 45 pierce and 30 spirit with a push of 60, and
                    // records the master's ZDOID as the attacker.
                    HitData hData = new HitData();
                    hData.m_damage.m_slash = 95f; // High slash for sharp swordsmanship
                    hData.m_damage.m_pierce = 45f;
                    hData.m_damage.m_spirit = 30f;
                    hData.m_pushForce = 60f;
                    hData.m_point = hit.point;
                    hData.m_dir = facing;
                    hData.m_attacker = _character.GetZDOID();
                    hitChar.Damage(hData);
                }
            }
        }
    }
}
