/*
 * Registers two prefabs cloned from the vanilla stone_floor_2x2 piece: a circle that is either a
 * hammer-buildable piece with a recipe or a plain network prefab, depending on the flag, and an
 * ancient circle that is always a plain prefab. Both clones pass through Prepare, which sets the
 * localized name and description, swaps the visuals for the custom circle model and attaches
 * TeleportCircle. Register needs the vanilla prefab to be loaded already, and throws otherwise.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Teleport.Localization;
using PRIRONOR.Teleport.Models;
using PRIRONOR.Teleport.UI;
using UnityEngine;

namespace PRIRONOR.Teleport.Circles
{
    internal static class CircleRegistrar
    {
        internal static void Register(bool buildable)
        {
            GameObject vanilla = PrefabManager.Instance.GetPrefab("stone_floor_2x2");
            // Fails before anything is created, so no circle prefab is ever registered without its
            // base.
            if (vanilla == null)
                throw new System.InvalidOperationException("stone_floor_2x2 is unavailable.");
            // When not buildable, MT_PortalGremio is still registered under the same name, so
            // objects of that prefab can be instantiated even though the hammer cannot place them.
            if (buildable)
            {
                PieceConfig config = new PieceConfig
                {
                    Name = Tr.Token("tele_circulo_name"),
                    Description = Tr.Token("tele_circulo_desc"),
                    Icon = TeleportArt.Sprite("portal_gremio"),
                    PieceTable = "_HammerPieceTable",
                    Category = Piece.PieceCategory.Misc.ToString()
                };
                // The last two arguments give no extra cost per upgrade level and mark each
                // material as recoverable when the piece is taken down.
                config.AddRequirement(new RequirementConfig("Stone", 20, 0, true));
                config.AddRequirement(new RequirementConfig("FineWood", 20, 0, true));
                config.AddRequirement(new RequirementConfig("GreydwarfEye", 10, 0, true));
                config.AddRequirement(new RequirementConfig("SurtlingCore", 2, 0, true));
                // Passing the vanilla prefab's name as the base makes Jotunn clone that piece
                // under the new name.
                CustomPiece piece = new CustomPiece("MT_PortalGremio", vanilla.name, config);
                Prepare(piece.PiecePrefab, false);
                PieceManager.Instance.AddPiece(piece);
            }
            else
            {
                AddPrefab("MT_PortalGremio", vanilla, false);
            }
            // The ancient circle is registered in both branches, so it exists whether or not
            // players can build the other circle.
            AddPrefab("MT_CirculoAntiguo", vanilla, true);
        }

        private static void AddPrefab(string name, GameObject vanilla, bool ancient)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, vanilla);
            Prepare(prefab, ancient);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, true));
        }

        private static void Prepare(GameObject prefab, bool ancient)
        {
            Piece piece = prefab.GetComponent<Piece>();
            piece.m_name = Tr.Token("tele_circulo_name");
            piece.m_description = Tr.Token("tele_circulo_desc");
            // Ancient circles cannot be removed with the hammer, while buildable ones can.
            piece.m_canBeRemoved = !ancient;
            // Dropping WearNTear takes away the component Valheim uses for piece health. It runs
            // before TeleportModels.Apply, so for ancient circles Apply finds no WearNTear and
            // skips the snow cleanup.
            if (ancient)
            {
                WearNTear wear = prefab.GetComponent<WearNTear>();
                if (wear != null)
                    Object.DestroyImmediate(wear);
            }
            // Scale 4 and collision true give the circle a 4-unit model, a fitted box collider and
            // the light.
            TeleportModels.Apply(prefab, "circulo_teletransporte", 4f, true);
            prefab.AddComponent<TeleportCircle>().Ancient = ancient;
        }
    }
}
