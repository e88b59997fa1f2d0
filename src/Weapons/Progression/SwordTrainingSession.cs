using System;

namespace PRIRONOR.Weapons.Progression;

/// <summary>
/// A still-active attempt is retained until it is finished; no new attempt can
/// stack beside it, and contacts only upgrade its award.
/// </summary>
internal sealed class SwordTrainingSession
{
    private double _lastSwing = -999;
    private int _reward;
    private bool _started;
    private int _effortSwings; private bool _fatiguePaid;
    private int _activeAttack; private int _sequence;
    internal bool HasActiveAttack => _activeAttack != 0;
    internal int StartAttack(double now)
    {
        // A second start while one attack is active returns 0, so attempts never stack; Begin's
        // 0.25 s cooldown also rejects rapid repeats.
        if (_activeAttack != 0 || !Begin(now)) return 0;
        // Tokens wrap from int.MaxValue back to 1, never to 0, because 0 means "no active attack".
        _sequence = _sequence == int.MaxValue ? 1 : _sequence + 1;
        return _activeAttack = _sequence;
    }
    internal int Contact(double now)
    {
        // Late events after finish/cancel or ownership handoff are stale.
        if (_activeAttack == 0) return 0;
        // A contact tops the award up to 4 in total; a second contact on the same swing adds
        // nothing.
        return Upgrade(now, 4);
    }
    /// <summary>
    /// Only the matching token ends the attack, so a stale token cannot cancel a newer one.
    /// </summary>
    internal void FinishAttack(int token) { if (token != 0 && token == _activeAttack) _activeAttack = 0; }
    internal bool Begin(double now)
    {
        // Non-finite or negative times and swings within 0.25 s of the last one are rejected,
        // leaving the state unchanged.
        if (double.IsNaN(now) || double.IsInfinity(now) || now < 0 || now - _lastSwing < 0.25) return false;
        // A gap of more than 20 s resets the effort streak, so five swings must fall close
        // together to count toward fatigue.
        if (now - _lastSwing > 20) _effortSwings = 0;
        // Each accepted swing resets the reward, so Upgrade awards relative to this swing only.
        _lastSwing = now; _reward = 0; _started = true;
        _effortSwings++;
        return true;
    }
    /// <summary>
    /// The five-swing exhaustion cost is a single event. Recovery above the
    /// inclusive ready threshold opens exactly one new paid cycle.
    /// </summary>
    internal bool Fatigue(double now, float staminaFraction)
    {
        if (double.IsNaN(now)||double.IsInfinity(now)||float.IsNaN(staminaFraction)||float.IsInfinity(staminaFraction)||staminaFraction<0||staminaFraction>1) return false;
        // Recovering to 60 % stamina or more re-arms fatigue and restarts the swing count, so the
        // next payment again needs five fresh swings.
        if (staminaFraction>=0.60f && _fatiguePaid) { _fatiguePaid=false; _effortSwings=0; }
        // Pays only within 2 s of a swing, at 15 % stamina or less, after at least five swings,
        // and once per cycle.
        if (_fatiguePaid || !_started || now<_lastSwing || now-_lastSwing>2 || staminaFraction>0.15f || _effortSwings<5) return false;
        _fatiguePaid=true; return true;
    }
    internal int Upgrade(double now, int total)
    {
        if (double.IsNaN(now) || double.IsInfinity(now) || total < 0 || !_started ||
            now < _lastSwing || now - _lastSwing > 2) return 0;
        // Awards only the increase over what this swing already earned; for example, totals of 4
        // then 6 award 4, then 2.
        int award = Math.Max(0, total - _reward); _reward = Math.Max(_reward, total); return award;
    }
}
