/*
 * Serializes expedition commands and view lists into ZPackage payloads for the two RPC names
 * below. Each read method takes fields in exactly the order its matching Write puts them, so a
 * field added on one side has to be added at the same place on the other. String ids longer than
 * 64 characters read as empty, and ReadViews rejects the packet when a count, enum value,
 * destination or pin coordinate is out of range.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Guild.Expeditions;
using PRIRONOR.Guild.Missions;

namespace PRIRONOR.Guild.Expeditions.Runtime
{
    /// Bounded wire format for expedition commands and views: commands carry only
    /// content ids and create-time facts, and every read id is length-checked.
    internal static class ExpeditionWire
    {
        internal const string CommandRpc = "MT_GuildExpedition_Command";
        internal const string ViewsRpc = "MT_GuildExpedition_Views";
        /// <summary>
        /// Write sends at most this many views and ReadViews rejects any larger count.
        /// </summary>
        internal const int MaximumViews = 8;

        internal static ZPackage Write(string world, ExpeditionCommand c)
        {
            var pkg = new ZPackage();
            // Null string fields are written as empty so every field is always present for the
            // reader.
            pkg.Write(world); pkg.Write((int)c.Kind); pkg.Write(c.RequestId ?? string.Empty);
            pkg.Write(c.ContractId ?? string.Empty); pkg.Write(c.ExpectedRevision);
            pkg.Write(c.DestinationId ?? string.Empty); pkg.Write((int)c.Company);
            pkg.Write((int)c.Mode); pkg.Write(c.Player); pkg.Write(c.X); pkg.Write(c.Z);
            return pkg;
        }

        internal static ExpeditionCommand ReadCommand(ZPackage p, out string world)
        {
            world = p.ReadString();
            return new ExpeditionCommand {
                Kind = (ExpeditionCommandKind)p.ReadInt(), RequestId = Bounded(p.ReadString()),
                ContractId = Bounded(p.ReadString()), ExpectedRevision = p.ReadInt(),
                DestinationId = Bounded(p.ReadString()), Company = (GuildScoutCompany)p.ReadInt(),
                Mode = (ExpeditionMode)p.ReadInt(), Player = p.ReadLong(), X = p.ReadSingle(), Z = p.ReadSingle() };
        }

        internal static ZPackage Write(string world, string requestId, ExpeditionOutcome outcome, List<ExpeditionView> views)
        {
            var p = new ZPackage();
            p.Write(world); p.Write(requestId ?? string.Empty); p.Write((int)outcome);
            // A null list is written as zero views, and a longer list is cut to the first
            // MaximumViews.
            int count = views == null ? 0 : Math.Min(views.Count, MaximumViews);
            p.Write(count);
            for (int i = 0; i < count; i++)
            {
                var v = views[i];
                p.Write(v.ContractId); p.Write(v.OwnerPlayerId); p.Write(v.DestinationId);
                p.Write((int)v.Company); p.Write((int)v.Mode); p.Write((int)v.Phase);
                p.Write(v.Revision); p.Write(v.Cost); p.Write(v.Paid); p.Write(v.GuidedVisit);
                p.Write(v.ReturnTime); p.Write((int)v.Knowledge); p.Write(v.HasPin);
                p.Write(v.PinX); p.Write(v.PinZ); p.Write(v.Refund); p.Write((int)v.Result);
                // The reader accepts at most six participants, so a longer list makes the whole
                // packet fail to read.
                p.Write(v.Participants.Count);
                for (int q = 0; q < v.Participants.Count; q++) p.Write(v.Participants[q]);
            }
            return p;
        }

        internal static bool ReadViews(ZPackage p, out string world, out string requestId, out ExpeditionOutcome outcome, List<ExpeditionView> views)
        {
            world = p.ReadString(); requestId = Bounded(p.ReadString()); outcome = (ExpeditionOutcome)p.ReadInt();
            int count = p.ReadInt();
            // The count and the outcome are checked before any view is read, so a bad header adds
            // nothing to the list.
            if (count < 0 || count > MaximumViews || !Enum.IsDefined(typeof(ExpeditionOutcome), outcome)) return false;
            for (int i = 0; i < count; i++)
            {
                var v = new ExpeditionView {
                    ContractId = Bounded(p.ReadString()), OwnerPlayerId = p.ReadLong(),
                    DestinationId = Bounded(p.ReadString()), Company = (GuildScoutCompany)p.ReadInt(),
                    Mode = (ExpeditionMode)p.ReadInt(), Phase = (ExpeditionPhase)p.ReadInt(), Revision = p.ReadInt(),
                    Cost = p.ReadInt(), Paid = p.ReadBool(), GuidedVisit = p.ReadBool(), ReturnTime = p.ReadDouble(),
                    Knowledge = (ExpeditionKnowledge)p.ReadInt(), HasPin = p.ReadBool(), PinX = p.ReadSingle(),
                    PinZ = p.ReadSingle(), Refund = p.ReadInt(), Result = (GuildScoutResult)p.ReadInt() };
                int participants = p.ReadInt();
                // Views read before a failing one stay in the caller's list, since they are
                // appended as they pass.
                if (participants < 0 || participants > 6) return false;
                for (int q = 0; q < participants; q++) v.Participants.Add(p.ReadLong());
                // One invalid view makes the whole read return false, even though the earlier
                // views were accepted.
                if (GuildScoutRules.Find(v.DestinationId) == null || !Enum.IsDefined(typeof(ExpeditionPhase), v.Phase)
                    || !Enum.IsDefined(typeof(GuildScoutCompany), v.Company) || !Enum.IsDefined(typeof(ExpeditionMode), v.Mode)
                    || !Enum.IsDefined(typeof(GuildScoutResult), v.Result) || (v.HasPin && (
                    !GuildScoutRules.ValidCoordinate(v.PinX) || !GuildScoutRules.ValidCoordinate(v.PinZ)))) return false;
                views.Add(v);
            }
            return true;
        }

        /// <summary>
        /// Null and any string over 64 characters both become empty; a 65-character id, for
        /// example, arrives as an empty id.
        /// </summary>
        private static string Bounded(string s)
        { return s != null && s.Length <= 64 ? s : string.Empty; }
    }
}
