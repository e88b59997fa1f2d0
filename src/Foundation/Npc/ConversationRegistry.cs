/*
 * Keeps conversation providers in a list sorted by ascending order and queries them in that
 * sequence. Collect lets every provider append options, while Greeting returns the first non-empty
 * greeting. In both, a provider's exception goes to the report callback and the loop moves on to
 * the next provider. Register returns a lease whose disposal removes that exact entry. The file
 * also holds a generic queue that postpones reference-based removals while a list is being
 * dispatched and then applies them in one pass.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Foundation.Npc
{
    internal sealed class ConversationRegistry : IConversationService
    {
        readonly List<Entry> _entries = new List<Entry>();
        readonly Action<Exception> _report;
        /// <summary>
        /// When set, Collect logs the full type name of each provider before calling it.
        /// </summary>
        internal static bool Trace;
        internal ConversationRegistry(Action<Exception> report){ _report = report; }

        public IDisposable Register(IConversationProvider provider, int order)
        {
            if(provider==null) throw new ArgumentNullException("provider");
            var entry=new Entry{Provider=provider,Order=order};
            // Inserts after every entry whose Order is less than or equal to the new one, so equal
            // orders keep registration order. Example: with orders [0,10,10,20], registering 10
            // lands at index 3, after both existing 10s.
            int i=0; while(i<_entries.Count && _entries[i].Order<=order) i++;
            _entries.Insert(i,entry);
            return new Lease(this,entry);
        }

        public void Collect(Character npc, Player player, List<ConversationOption> options)
        {
            if(npc==null||player==null||options==null) return;
            for(int i=0;i<_entries.Count;i++)
            {
                if(Trace) Debug.Log("[MT.Foundation] Conversation collect: "+_entries[i].Provider.GetType().FullName);
                try{ _entries[i].Provider.Collect(npc,player,options); }
                catch(Exception ex){ _report?.Invoke(ex); }
            }
        }

        public string Greeting(Character npc, Player player)
        {
            if(npc==null||player==null) return null;
            for(int i=0;i<_entries.Count;i++)
            {
                // A null or empty greeting passes the turn to the next provider. If every provider
                // declines or throws, the method returns null.
                try{ var text=_entries[i].Provider.Greeting(npc,player); if(!string.IsNullOrEmpty(text)) return text; }
                catch(Exception ex){ _report?.Invoke(ex); }
            }
            return null;
        }

        /// <summary>
        /// Leases handed out before Clear find no entry afterwards, so disposing them removes
        /// nothing.
        /// </summary>
        internal void Clear(){ _entries.Clear(); }
        sealed class Entry{ public IConversationProvider Provider; public int Order; }
        sealed class Lease:IDisposable
        {
            ConversationRegistry _owner; readonly Entry _entry;
            internal Lease(ConversationRegistry owner,Entry entry){_owner=owner;_entry=entry;}
            /// <summary>
            /// Entry is a class without an Equals override, so removal matches this exact entry.
            /// Registering the same provider twice yields two independent entries and leases.
            /// </summary>
            public void Dispose(){ _owner?._entries.Remove(_entry); _owner=null; }
        }
    }

    /// <summary>
    /// Reference-safe collection for mutations requested by callbacks while
    /// its owner is notifying observers. A removal arriving during dispatch
    /// keeps the observer in entries[] until Apply; individual events report
    /// the pending state via IsPending.
    /// </summary>
    internal sealed class DeferredRemovalQueue<T> where T : class
    {
        readonly List<T> _pending=new List<T>(4);
        internal bool Request(List<T> entries,T entry,bool dispatching)
        {
            // Returns false and queues nothing when the entry is not in the list, so a pending
            // mark is only ever recorded for a present observer.
            if(entries==null||entry==null||!ContainsReference(entries,entry)) return false;
            if(!dispatching) RemoveReference(entries,entry);
            else if(!ContainsReference(_pending,entry)) _pending.Add(entry);
            return true;
        }
        internal bool IsPending(T entry){ return entry!=null&&ContainsReference(_pending,entry); }
        internal void Apply(List<T> entries)
        {
            // Each pending item removes only its first occurrence by reference. Entries that are
            // already gone are skipped silently.
            if(entries!=null) for(int i=_pending.Count-1;i>=0;i--) RemoveReference(entries,_pending[i]);
            _pending.Clear();
        }
        internal void Clear(){_pending.Clear();}
        /// <summary>
        /// ReferenceEquals ignores any Equals override on T, so two equal but distinct objects are
        /// never confused.
        /// </summary>
        static bool ContainsReference(List<T> entries,T target){for(int i=0;i<entries.Count;i++) if(ReferenceEquals(entries[i],target)) return true;return false;}
        static void RemoveReference(List<T> entries,T target){for(int i=0;i<entries.Count;i++) if(ReferenceEquals(entries[i],target)){entries.RemoveAt(i);return;}}
    }
}
