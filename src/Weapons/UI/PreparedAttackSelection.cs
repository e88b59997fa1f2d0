/*
 * Keeps the list of prepared attack IDs waiting to be used. Toggle switches an ID on or off. Club
 * techniques can stack with each other under replacement rules, and any other ID replaces the
 * whole list unless stack is set. Consume takes the first waiting ID and empties the list.
 */
using PRIRONOR.Weapons.Clubs.Thunder;
using System;
using System.Collections.Generic;
using System.Linq;
namespace PRIRONOR.Weapons.UI;
internal sealed class PreparedAttackSelection
{
    private readonly List<string>_pending=new List<string>(1);
    internal IReadOnlyList<string>Pending=>_pending;
    internal bool Contains(string id)
    {
        return _pending.Contains(id);
    }
    internal bool Remove(string id)
    {
        return _pending.Remove(id);
    }
    internal bool Toggle(string id,bool stack=false)
    {
        if(string.IsNullOrEmpty(id))throw new ArgumentException("An action ID is required.",nameof(id));
        // on is true when the ID is not yet pending, meaning it is being added.
        var on=!Contains(id);
        var club=Club(id);
        if(club&&on)
            // Same-type gravity techniques replace; Bell stacks with all others.
            for(var i=_pending.Count-1;i>=0;i--)
            {
                // Removes non-club IDs and any entry of the same kind. For example, with
                // [club_stand, club_bell] pending, toggling club_quake removes club_stand, keeps
                // club_bell and then appends club_quake.
                if(!Club(_pending[i])||Gravity(id)&&Gravity(_pending[i])||ClubThunderRules.Prepared(id)&&ClubThunderRules.Prepared(_pending[i]))
                    _pending.RemoveAt(i);
            }
        if(stack||club)
        {
            if(on)_pending.Add(id);else _pending.Remove(id);
            return on;
        }
        // A non-club ID without stack replaces everything pending, and turning it off leaves the
        // list empty.
        _pending.Clear();
        if(on)_pending.Add(id);
        return on;
    }
    internal string Consume()
    {
        // Returns null when nothing is pending; any entries after the first are discarded.
        if(_pending.Count==0)return null;
        var first=_pending[0];
        _pending.Clear();
        return first;
    }
    internal static bool Gravity(string id)
    {
        return id=="club_stand"||id=="club_quake"||id=="club_reinforce";
    }
    internal static bool Club(string id)
    {
        return Gravity(id)||id=="club_bell"||id=="club_crush"||ClubThunderRules.Prepared(id);
    }
    internal void Clear()
    {
        _pending.Clear();
    }
}
