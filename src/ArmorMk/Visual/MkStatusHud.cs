/*
 * Each frame the component checks the current session. When its player is alive, has a variant and
 * holds the cannon, the cannon's heat is reported to the shared reticle bar. Nothing is reported
 * at heat 0.01 or below, or when no bar is available.
 */
using PRIRONOR.ArmorMk.Configuration;
using PRIRONOR.ArmorMk.Equipment;
using PRIRONOR.ArmorMk.Kernel;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.ArmorMk.Visual
{
	internal sealed class MkStatusHud : MonoBehaviour
	{
		private static readonly Color Cool = new Color(1f, 0.85f, 0.3f);
		private static readonly Color Hot = new Color(1f, 0.25f, 0.1f);
		private static readonly Color Overheated = new Color(1f, 0.2f, 0.1f);

		private void Update()
		{
			PRIRONOR.ArmorMk.Runtime.ArmorMkSession session = ArmorMkPlugin.Current?.Session;
			if (session?.Variant == null ||
				session.Player == null || session.Player.IsDead() ||
				!MkEquipment.HoldsCannon(session.Player))
			{
				return;
			}
			float heat = session.Cannon.Heat01;
			if (heat <= 0.01f ||
				!PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetReticleBar(out var bar))
			{
				return;
			}
			// The color blends from Cool at 0 to Hot at 1; heat 0.5 gives (1, 0.55, 0.2).
			// Overheating switches to a fixed red.
			bar.Report(20, heat, session.Cannon.IsOverheated
				? Overheated : Color.Lerp(Cool, Hot, heat));
		}
	}
}
