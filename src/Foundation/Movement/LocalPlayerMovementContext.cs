/*
 * Lets movement start only for the local player in the "main" scene. Bind captures that player,
 * and IsValid holds only while the same player remains local and owned, and is not dead,
 * teleporting or staggering.
 */
using UnityEngine.SceneManagement;

namespace PRIRONOR.Foundation.Movement;

internal sealed class LocalPlayerMovementContext : IMovementContext
{
    private Player _player;

    public bool CanStart => SceneManager.GetActiveScene().name == "main" && CanMove(Player.m_localPlayer);
    public void Bind() => _player = Player.m_localPlayer;
    public bool IsValid => _player != null && _player == Player.m_localPlayer && CanMove(_player);
    public void Release() => _player = null;

    private static bool CanMove(Player player) =>
        player != null && player.IsOwner() && !player.IsDead() && !player.IsTeleporting() && !player.IsStaggering();
}
