namespace PRIRONOR.Weapons.WeaponArts;

// Counts the passes a technique may still spend.
internal struct SwingCharges
{
    private int _total, _left;
    internal bool Active { get { return _left > 0; } }
    internal int Left { get { return _left; } }
    internal void Begin(int total)
    {
        // A total of zero or less becomes one pass, so Begin always leaves at least one pass.
        _total = total > 0 ? total : 1;
        _left = _total;
    }
    // The index of the pass being spent, 0 for the first.
    internal int Spend()
    {
        // Example: total 3 gives 0, 1, 2; once spent, further calls keep returning 3 without going
        // negative.
        int used = _total - _left;
        if (_left > 0)
            _left--;
        return used;
    }
    internal int Total { get { return _total; } }
    internal void Clear()
    {
        _total = 0;
        _left = 0;
    }
}
