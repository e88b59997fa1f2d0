using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Casting;

// Efecto de carga mientras se prepara un conjuro, tanto del jugador local como de humanoides remotos.
internal sealed class ChargePreview
{
    ChargeOrb _orb;
    StoneBulletVisual _stone;
    IceLanceVisual _lance;
    GameObject _cannonRock;
    string _for;

    // Sin Player cuando se dibuja otro jugador: AimPoint/ChargeOrigin existen para el local.
    internal void Show(Humanoid player, MagicSpellDefinition spell, float heat, float charge, bool remote = false, Color? resolvedColor = null)
    {
        // A remote preview is forced whenever the actor is not a Player, since the local aim
        // helpers need one.
        var w = player as Player;
        remote = remote || w == null;

        string id = spell.Id;
        var look = SpellPresentationRules.ChargeLookOf(id);
        if (look == ChargeLook.None) return;
        bool stone = look == ChargeLook.StoneBullet, cannon = look == ChargeLook.StoneCannon, fire = look == ChargeLook.Fire;

        // Switching spell destroys every visual from the previous one, so only one preview kind
        // exists at a time.
        if (_for != id)
        {
            Clear();
            _for = id;
        }

        Vector3 origin = (remote ? HumanoidChargeOrigin.For(player) : MagicFx.ChargeOrigin(w)) + (fire ? Vector3.up * 0.6f : Vector3.zero);
        Vector3 dir = remote ? player.GetLookDir() : MagicFx.AimPoint(w, spell.Range) - origin;
        // A near-zero aim vector would make LookRotation degenerate; the actor's forward is used
        // instead.
        if (dir.sqrMagnitude < 0.001f) dir = player.transform.forward;
        var rot = Quaternion.LookRotation(dir);

        // La lanza de hielo ya está delante mientras se carga y se templa con el calor.
        if (id == "lanza_hielo")
        {
            if (!_lance) _lance = IceLanceVisual.CreateCharging();
            _lance.transform.SetPositionAndRotation(origin, rot);
            _lance.Heat = heat;
            _lance.ResolvedColor = resolvedColor;
            return;
        }
        // Misma bola de piedra que sale después, girando sola.
        if (stone)
        {
            if (!_stone)
            {
                _stone = StoneBullet.AddVisual(null);
                // If the visual could not be created, nothing is shown this call and creation is
                // retried on the next.
                if (!_stone) return;
                _stone.Spin = true;
                _stone.transform.localScale = Vector3.one * 0.55f;
            }

            _stone.transform.position = origin;
            _stone.transform.rotation = rot * Quaternion.Euler(0f, 0f, _stone.transform.localEulerAngles.z); // el roll de la bola no lo marca el aim
            _stone.Heat = heat;
            return;
        }
        // La roca del cañón gira sola y crece con el calor.
        if (cannon)
        {
            if (!_cannonRock)
            {
                _cannonRock = StoneBullet.CreateRockVisual(null);
                if (!_cannonRock) return;
            }
            _cannonRock.transform.position = origin;
            _cannonRock.transform.Rotate(35f * Time.deltaTime, 55f * Time.deltaTime, 25f * Time.deltaTime, Space.Self); // gira sola mientras carga
            const float from = 0.85f, to = 1.6f;
            // Heat 0 gives scale 0.85 and heat 1 gives 1.6; heat 0.5 gives about 1.23.
            float scale = Mathf.Lerp(from, to, heat);
            _cannonRock.transform.localScale = Vector3.one * scale;
            return;
        }

        if (!_orb) _orb = fire ? ChargeOrb.Fire() : ChargeOrb.Ice();
        _orb.transform.SetPositionAndRotation(origin, rot);
        // Scale grows sub-linearly with charge: charge 0.5 gives about 0.55, and times 1.6 for
        // lluvia_brasas gives about 0.89.
        _orb.transform.localScale = Vector3.one * (Mathf.Pow(charge, 0.85f) * (id == "lluvia_brasas" ? 1.6f : 1f));
        _orb.Heat = heat;
        // Only bola_fuego takes the resolved colour; every other orb spell resets it to null.
        _orb.ResolvedColor = id == "bola_fuego" ? resolvedColor : null;
    }

    internal void Clear()
    {
        if (_orb) Object.Destroy(_orb.gameObject);
        if (_stone) Object.Destroy(_stone.gameObject);
        if (_lance) Object.Destroy(_lance.gameObject);
        // The cannon rock is a bare GameObject, so it is destroyed directly rather than through a
        // component.
        if (_cannonRock) Object.Destroy(_cannonRock);
        _orb = null;
        _stone = null;
        _lance = null;
        _cannonRock = null;
        _for = null;
    }
}
