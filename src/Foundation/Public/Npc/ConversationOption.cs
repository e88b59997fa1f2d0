using System;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc;

public sealed class ConversationOption
{
    public bool Available = true;
    public string Title, Detail; public Sprite Icon; public string IconId;
    /// <summary>Optional key for displaying mutually exclusive choices together.</summary>
    public string Group;
    /// <summary>
    /// Whether the option is listed under a secondary menu is up to the consumer.
    /// </summary>
    public bool InMore;
    /// <summary>Optional right-aligned value when an option reports a state.</summary>
    public string Status;
    public int Order;
    /// <summary>
    /// Called when the player picks the option; the return string is for the caller.
    /// </summary>
    public Func<Player, string> Choose;
}
