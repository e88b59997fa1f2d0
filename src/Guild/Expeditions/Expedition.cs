/*
 * Holds the server-side state of a guild scouting expedition, the change request a client sends,
 * the copy shown to clients and a per-world store of contracts. ExpeditionRules changes an
 * ExpeditionContract in place and raises its Revision. ExpeditionRepository.Put accepts a contract
 * only when its Revision is above the stored one. So a change made on a Clone can be put back,
 * while putting back the very object Get returned fails because its Revision equals itself.
 * ExpeditionView.From builds the client copy, hiding the rolled result and blurring the pin until
 * the report allows more.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PRIRONOR.Guild.Missions;

namespace PRIRONOR.Guild.Expeditions
{
    /// Договор экспедиции, которым распоряжается сервер.
    public sealed class ExpeditionContract
    {
        public const int SchemaVersion = 1;
        /// <summary>
        /// This counts the owner, whom Create adds as the first participant, so at most five other
        /// players can join.
        /// </summary>
        public const int MaximumParticipants = 6;

        public string ContractId = string.Empty;
        public string WorldId = string.Empty;
        public string BoardId = string.Empty;
        public long OwnerPlayerId;
        /// <summary>
        /// The list is readonly and cannot be reassigned, so Clone and ExpeditionView fill their
        /// own lists from it rather than sharing it.
        /// </summary>
        public readonly List<long> Participants = new List<long>();
        public string DestinationId = string.Empty;
        public GuildScoutCompany Company;
        public ExpeditionMode Mode;
        public ExpeditionPhase Phase;
        /// <summary>
        /// Create starts it at 1 and each applied change raises it by one. Guard compares it with
        /// the command's expected revision, and Put refuses any value not above the stored one.
        /// </summary>
        public int Revision;
        public int Cost;
        /// <summary>
        /// ConfirmPayment sets it, and Refund returns nothing while it is false.
        /// </summary>
        public bool Paid;
        /// Детерминированный итог броска. Не раскрывается наружу до выдачи отчёта.
        public GuildScoutResult SimulatedResult;
        /// <summary>
        /// Depart sets it only when the party is dispatched. ExpeditionView.Offset uses it to place
        /// the blurred pin, so one contract always shows the same offset.
        /// </summary>
        public int Seed;
        /// Время отбытия; 0 — ещё не отбыл.
        public double DepartTime;
        /// <summary>
        /// Set only for a dispatched party, as departure time plus travel days times day length.
        /// ReportDue waits until the clock reaches it.
        /// </summary>
        public double ReturnTime;
        public bool ReportIssued;
        /// <summary>
        /// Without a place, ExpeditionView never shows a pin, whatever the knowledge.
        /// </summary>
        public bool HasPlace;
        public float X;
        public float Z;
        /// Верхняя граница сведений.
        public ExpeditionKnowledge Knowledge;
        public bool GuidedVisit;
        /// <summary>
        /// Only the last applied request is remembered. Repeating it gives Duplicate, but an older
        /// request repeated after a newer one meets a revision mismatch instead.
        /// </summary>
        public string LastRequestId = string.Empty;
        /// <summary>
        /// Commit always stores Applied here, and a rejected command leaves this and every other
        /// field untouched.
        /// </summary>
        public ExpeditionOutcome LastOutcome;

        /// <summary>
        /// CopyFrom copies every scalar field but not Participants, since that list cannot be
        /// reassigned. AddRange fills the clone's own list, so changing the clone's participants
        /// leaves this contract unchanged.
        /// </summary>
        public ExpeditionContract Clone()
        {
            ExpeditionContract c = new ExpeditionContract();
            c.CopyFrom(this);
            c.Participants.AddRange(Participants);
            return c;
        }

        private void CopyFrom(ExpeditionContract c)
        {
            ContractId = c.ContractId; WorldId = c.WorldId; BoardId = c.BoardId; OwnerPlayerId = c.OwnerPlayerId;
            DestinationId = c.DestinationId; Company = c.Company; Mode = c.Mode; Phase = c.Phase; Revision = c.Revision; Cost = c.Cost; Paid = c.Paid;
            SimulatedResult = c.SimulatedResult; Seed = c.Seed; DepartTime = c.DepartTime; ReturnTime = c.ReturnTime; ReportIssued = c.ReportIssued;
            HasPlace = c.HasPlace; X = c.X; Z = c.Z; Knowledge = c.Knowledge; GuidedVisit = c.GuidedVisit;
            LastRequestId = c.LastRequestId; LastOutcome = c.LastOutcome;
        }

        /// <summary>
        /// A failed contract still counts as open, so OpenFor keeps returning it until Finish and
        /// Close bring it to Closed, although it no longer holds its company.
        /// </summary>
        public bool IsOpen { get { return Phase != ExpeditionPhase.Closed; } }
        /// Проваленный или закрытый договор не держит отряд.
        public bool HoldsCompany { get { return Phase != ExpeditionPhase.Closed && Phase != ExpeditionPhase.Failed; } }
    }

    /// Команда изменения экспедиции с идентификатором запроса.
    public sealed class ExpeditionCommand
    {
        public string RequestId = string.Empty;
        public ExpeditionCommandKind Kind;
        public string ContractId = string.Empty;
        public int ExpectedRevision;
        public string DestinationId = string.Empty;
        public GuildScoutCompany Company;
        public ExpeditionMode Mode;
        public long Player;
        public float X;
        public float Z;

        /// <summary>
        /// Refresh needs nothing else, not even a request id. Create checks destination, enums and
        /// coordinates but no contract id or revision. GuideOrder needs a contract id and a Player
        /// of 0 or 1 but no revision. Every other kind needs a contract id and an expected
        /// revision, and SetMode also needs a defined mode.
        /// </summary>
        public bool Valid()
        {
            if (!Enum.IsDefined(typeof(ExpeditionCommandKind), Kind)) return false;
            if (Kind == ExpeditionCommandKind.Refresh) return true;
            if (!ExpeditionRules.ValidId(RequestId)) return false;
            if (Kind == ExpeditionCommandKind.Create)
            {
                return GuildScoutRules.Find(DestinationId) != null
                    && Enum.IsDefined(typeof(GuildScoutCompany), Company)
                    && Enum.IsDefined(typeof(ExpeditionMode), Mode)
                    && GuildScoutRules.ValidCoordinate(X) && GuildScoutRules.ValidCoordinate(Z);
            }
            if (Kind == ExpeditionCommandKind.GuideOrder) return ExpeditionRules.ValidId(ContractId) && (Player == 0L || Player == 1L);
            if (!ExpeditionRules.ValidId(ContractId) || !ExpeditionRevisionOk(ExpectedRevision)) return false;
            return Kind != ExpeditionCommandKind.SetMode || Enum.IsDefined(typeof(ExpeditionMode), Mode);
        }

        /// <summary>
        /// The lower bound matches the revision 1 that a new contract starts at, and int.MaxValue
        /// itself is refused.
        /// </summary>
        private static bool ExpeditionRevisionOk(int revision) { return revision >= 1 && revision < int.MaxValue; }
    }

    /// Представление договора для клиента; точная точка выдаётся только при подтверждённых сведениях.
    public sealed class ExpeditionView
    {
        /// <summary>
        /// Offset moves an Area pin by 0.35 to 0.999 of this, that is from 77 to about 219.8 units.
        /// </summary>
        public const float AreaError = 220f;

        public string ContractId = string.Empty;
        public long OwnerPlayerId;
        public string DestinationId = string.Empty;
        public readonly List<long> Participants = new List<long>();
        public GuildScoutCompany Company;
        public ExpeditionMode Mode;
        public ExpeditionPhase Phase;
        public int Revision;
        public int Cost;
        public bool Paid;
        public bool GuidedVisit;
        public double ReturnTime;
        public ExpeditionKnowledge Knowledge;
        public bool HasPin;
        public float PinX;
        public float PinZ;
        public int Refund;
        public GuildScoutResult Result;

        /// <summary>
        /// Refund is worked out from the contract as it stands, so a paid contract that has not
        /// departed shows the full cost.
        /// </summary>
        public static ExpeditionView From(ExpeditionContract c)
        {
            if (c == null) return null;
            ExpeditionView v = new ExpeditionView();
            v.ContractId = c.ContractId; v.OwnerPlayerId = c.OwnerPlayerId; v.DestinationId = c.DestinationId;
            v.Company = c.Company; v.Mode = c.Mode; v.Phase = c.Phase; v.Revision = c.Revision; v.Cost = c.Cost;
            v.Paid = c.Paid; v.GuidedVisit = c.GuidedVisit; v.ReturnTime = c.ReturnTime; v.Knowledge = c.Knowledge;
            v.Participants.AddRange(c.Participants);
            v.Refund = ExpeditionRules.Refund(c);
            // Until the report is pending or issued, the rolled result stays hidden and Success is
            // shown in its place, so clients cannot read the outcome early.
            v.Result = c.ReportIssued || c.Phase == ExpeditionPhase.ReportPending ? c.SimulatedResult : GuildScoutResult.Success;
            // While the report is pending, the stored Knowledge has not yet been raised, so the
            // knowledge the roll will give is used instead. For example, a Partial roll already
            // shows an Area pin before delivery.
            ExpeditionKnowledge k = c.Phase == ExpeditionPhase.ReportPending ? ReportedKnowledge(c) : c.Knowledge;
            if (c.HasPlace && k != ExpeditionKnowledge.None)
            {
                v.HasPin = true; v.PinX = c.X; v.PinZ = c.Z;
                // Area knowledge blurs the pin by the contract seed, and Confirmed knowledge shows
                // the exact point.
                if (k == ExpeditionKnowledge.Area) Offset(c.Seed, ref v.PinX, ref v.PinZ);
            }
            return v;
        }

        /// Сведения, которые даёт отчёт по итогу броска.
        public static ExpeditionKnowledge ReportedKnowledge(ExpeditionContract c)
        {
            // This mirrors what ReportDelivered stores for Success and Partial, so a pending
            // report can preview it.
            if (c.SimulatedResult == GuildScoutResult.Success) return ExpeditionKnowledge.Confirmed;
            return c.SimulatedResult == GuildScoutResult.Partial ? ExpeditionKnowledge.Area : ExpeditionKnowledge.None;
        }

        /// Детерминированно смещает точку по зерну на долю AreaError.
        public static void Offset(int seed, ref float x, ref float z)
        {
            // Worked case: seed 0 makes the product 0, so h is 97. The angle is then 97/3600 of a
            // turn, about 9.7 degrees, and since 97 >> 12 is 0 the distance is 220 × 0.35 = 77.
            uint h = (uint)(seed * unchecked((int)0x9E3779B1) + 97);
            // h modulo 3600 chooses the direction in tenths of a degree.
            double angle = (h % 3600u) / 3600.0 * Math.PI * 2.0;
            // The bits above the lowest twelve choose the fraction, 0.35 plus between 0 and 0.649.
            double dist = AreaError * (0.35 + ((h >> 12) % 650u) / 1000.0);
            x += (float)(Math.Cos(angle) * dist);
            z += (float)(Math.Sin(angle) * dist);
        }
    }

    /// Хранилище договоров экспедиций одного мира.
    public sealed class ExpeditionRepository
    {
        public const int MaximumContracts = 512;
        private readonly Dictionary<string, ExpeditionContract> _byId = new Dictionary<string, ExpeditionContract>();
        /// <summary>
        /// This keeps first-insertion order for the scans, saves and copies. An update replaces the
        /// dictionary entry but keeps the contract's place here.
        /// </summary>
        private readonly List<string> _order = new List<string>();
        public string WorldId { get; private set; }
        public int Count { get { return _byId.Count; } }
        /// <summary>
        /// This counts the lines from the last Load that the codec could not read or that Put
        /// refused.
        /// </summary>
        public int RejectedLines { get; private set; }

        public ExpeditionRepository(string worldId) { WorldId = worldId ?? string.Empty; }

        public ExpeditionContract Get(string id)
        {
            ExpeditionContract c;
            return id != null && _byId.TryGetValue(id, out c) ? c : null;
        }

        /// <summary>
        /// It rejects a null contract, one from another world, one with an invalid id, an update
        /// whose Revision is not higher, and a new id once 512 are held. The object itself is
        /// stored, not a copy.
        /// </summary>
        public bool Put(ExpeditionContract c)
        {
            if (c == null || c.WorldId != WorldId || !ExpeditionRules.ValidId(c.ContractId)) return false;
            ExpeditionContract old;
            if (_byId.TryGetValue(c.ContractId, out old))
            {
                // Example: with stored revision 3, an incoming 3 is refused and a 4 replaces it.
                if (c.Revision <= old.Revision) return false;
            }
            else
            {
                // The limit applies only to new ids, so updates to contracts already held still
                // pass when the store is full.
                if (_byId.Count >= MaximumContracts) return false;
                _order.Add(c.ContractId);
            }
            _byId[c.ContractId] = c; return true;
        }

        /// Открытый договор игрока, если есть.
        public ExpeditionContract OpenFor(long owner)
        {
            // The scan runs in insertion order and returns the first open match, so of several
            // open contracts for one owner the oldest comes back.
            for (int i = 0; i < _order.Count; i++)
            {
                ExpeditionContract c = _byId[_order[i]];
                if (c.OwnerPlayerId == owner && c.IsOpen) return c;
            }
            return null;
        }

        /// <summary>
        /// A company counts as booked while any other contract on the same board holds it.
        /// exceptContractId keeps a contract from counting itself, and null excludes nothing
        /// because stored ids are never null.
        /// </summary>
        public bool CompanyBooked(string boardId, GuildScoutCompany company, string exceptContractId)
        {
            for (int i = 0; i < _order.Count; i++)
            {
                ExpeditionContract c = _byId[_order[i]];
                if (c.ContractId != exceptContractId && c.BoardId == boardId && c.Company == company && c.HoldsCompany) return true;
            }
            return false;
        }

        /// <summary>
        /// Stored references are appended in insertion order without clearing the buffer first, and
        /// a null buffer is ignored.
        /// </summary>
        public void CopyTo(List<ExpeditionContract> buffer)
        {
            if (buffer == null) return;
            for (int i = 0; i < _order.Count; i++) buffer.Add(_byId[_order[i]]);
        }

        /// <summary>
        /// Each contract becomes one line ended by '\n', which is the character Load splits on.
        /// </summary>
        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < _order.Count; i++) sb.Append(ExpeditionCodec.Write(_byId[_order[i]])).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// This replaces all contents, and the clearing happens before the empty check, so empty
        /// text leaves an empty store. Every line goes through Put, so lines from another world,
        /// repeats without a higher revision and lines past the 512 limit are counted as rejected.
        /// </summary>
        public void Load(string text)
        {
            _byId.Clear(); _order.Clear(); RejectedLines = 0;
            if (string.IsNullOrEmpty(text)) return;
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // This strips a carriage return left by CRLF line ends. Blank lines, including the
                // one after the final '\n', are skipped without being counted.
                string line = lines[i].Trim('\r');
                if (line.Length == 0) continue;
                ExpeditionContract c = ExpeditionCodec.Read(line);
                if (c == null || !Put(c)) RejectedLines++;
            }
        }
    }
}
