using UnityEngine;

namespace PRIRONOR.Foundation.Npc
{
    // Rolls a seeded, one-time look (model, hair, beard, skin and hair colour) for a
    // humanoid NPC and records it in its ZDO. Only the owner rolls; anyone else returns
    // early without consuming anything, and an NPC already marked is left alone.
    public sealed class NpcHumanAppearance : MonoBehaviour
    {
        private const string AppearanceKey = "mt_apariencia";
        private const string SeedKey = "mt_semilla";
        private static readonly string[] Hairstyles =
            { "Hair1", "Hair2", "Hair3", "Hair4", "Hair5", "Hair6", "Hair7",
              "Hair8", "Hair9", "Hair10", "Hair11", "Hair12", "Hair13", "Hair14" };
        private static readonly string[] Beards =
            { "BeardNone", "Beard1", "Beard2", "Beard3", "Beard4", "Beard5", "Beard6",
              "Beard7", "Beard8", "Beard9", "Beard10" };
        // Natural hair tones only.
        private static readonly Vector3[] NaturalHairTones =
        {
            new Vector3(0.08f, 0.07f, 0.06f), // near black
            new Vector3(0.20f, 0.12f, 0.07f), // dark brown
            new Vector3(0.42f, 0.26f, 0.13f), // brown
            new Vector3(0.95f, 0.78f, 0.45f), // blond / golden
            new Vector3(1.00f, 0.90f, 0.65f), // bright blond
            new Vector3(0.80f, 0.30f, 0.10f), // red / auburn
            new Vector3(0.55f, 0.18f, 0.08f), // brown red
            new Vector3(0.60f, 0.58f, 0.55f), // gray
            new Vector3(0.95f, 0.95f, 0.92f), // white
        };
        // Chance of the female character model.
        private const float FemaleChance = 0.40f;

        private void Start()
        {
            ZNetView netView = GetComponent<ZNetView>();
            VisEquipment visEq = GetComponent<VisEquipment>();
            if (netView == null || !netView.IsValid() || !netView.IsOwner() || visEq == null) return;

            ZDO zdo = netView.GetZDO();
            if (zdo == null || zdo.GetBool(AppearanceKey, false)) return;

            // A stored seed wins. 0 means none, and then the ZDO id's hash is used, so the same
            // seed always gives the same look.
            int seed = zdo.GetInt(SeedKey, 0);
            if (seed == 0) seed = zdo.m_uid.GetHashCode();

            // The order of the draws below fixes the result, so adding or reordering draws changes
            // what a given seed produces.
            System.Random rng = new System.Random(seed ^ 0x3F1A9E); // fixed salt

            // A draw below 0.40 picks model 1, the female model.
            int model = rng.NextDouble() < FemaleChance ? 1 : 0;
            string hair = Hairstyles[rng.Next(Hairstyles.Length)];
            // Hair and beard are rolled independently; the female model is never bearded.
            string beard = model == 1 ? "BeardNone" : Beards[rng.Next(Beards.Length)];

            // Skin brightness runs from 0.25 to 1, with green and blue scaled down. For example, v
            // = 0.5 gives (0.5, 0.46, 0.425).
            float v = 0.25f + (float)rng.NextDouble() * 0.75f;
            Vector3 skin = new Vector3(v, v * 0.92f, v * 0.85f);

            Vector3 hairColor = NaturalHairTones[rng.Next(NaturalHairTones.Length)];
            // A touch of per-instance brightness variation only, clamped back to [0,1].
            float jitter = 0.92f + (float)rng.NextDouble() * 0.16f;
            hairColor = new Vector3(
                Mathf.Clamp01(hairColor.x * jitter),
                Mathf.Clamp01(hairColor.y * jitter),
                Mathf.Clamp01(hairColor.z * jitter));

            visEq.SetModel(model);
            visEq.SetHairItem(StringExtensionMethods.GetStableHashCode(hair));
            visEq.SetBeardItem(StringExtensionMethods.GetStableHashCode(beard));
            visEq.SetSkinColor(skin);
            visEq.SetHairColor(hairColor);

            // The flag is set only after every value has been applied.
            zdo.Set(AppearanceKey, true);
        }
    }
}
