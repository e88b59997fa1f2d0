using System;
using System.Collections.Generic;
using PRIRONOR.Dialogue.Kernel;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Dialogue.Conversation
{
    /// <summary>One entry of the conversation menu; an entry with children opens a
    /// submenu.</summary>
    internal sealed class MenuItem
    {
        public string Title;
        public string Detail;
        public string Status;
        public string IconId;
        public Sprite Icon;
        public bool Goodbye;
        public Func<Player, string> Choose;
        public List<MenuItem> Children;
        /// <summary>
        /// A non-null Children list makes this a submenu, even when the list is empty.
        /// </summary>
        public bool IsSubmenu { get { return Children != null; } }
        /// <summary>Blocked entries render but cannot be confirmed.</summary>
        public bool Available = true;
    }
}
