/*
 * Caches the text and draws the buttons for the player's current expedition inside a Notebook
 * entry. Refresh picks the expedition the player owns, or else one they joined. It rebuilds the
 * destination, company, mode, phase and status strings only when the expedition revision, the UI
 * text revision or the view changes, and it updates the days-left line while the expedition is
 * dispatched. Render uses those cached strings and the stored view to draw the stats and status.
 * For the owner it then draws the buttons the current phase allows, and each button sends a
 * command through the client or, for cancel, settles directly. Refresh must run before Render,
 * since Render draws nothing until a view is cached.
 */
using System.Globalization;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Guild.Expeditions;
using PRIRONOR.Guild.Expeditions.Runtime;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.Public.Expeditions;
using PRIRONOR.Guild.Runtime;

namespace PRIRONOR.Guild.UI
{
    /// <summary>
    /// The contextual section of one expedition Notebook entry. Only the
    /// owner of the expedition is given its buttons.
    /// </summary>
    internal sealed class GuildExpeditionDetails
    {
        /// <summary>
        /// Expedition revision the cached strings were built from; -1 forces a build on the first
        /// Refresh.
        /// </summary>
        int _snapshot = -1;
        int _language = -1;
        ExpeditionView _view;
        string _destination;
        string _company;
        string _mode;
        string _phase;
        string _status;
        string _back = string.Empty;
        /// <summary>
        /// Days left, in tenths of a day. It is used to rebuild _back only when the shown value
        /// changes, and -1 means the line is not yet formatted.
        /// </summary>
        int _backTenths = -1;

        internal bool HasContract => _view != null;

        internal void Refresh(Player player)
        {
            if (player == null)
            {
                return;
            }
            // An expedition the player owns takes precedence over one they only joined.
            ExpeditionView view = ExpeditionClient.Mine(player) ?? ExpeditionClient.Joined(player);
            // A different view, or a change in either revision, rebuilds every cached string.
            // Otherwise the strings from the last build are reused.
            if (_snapshot != ExpeditionClient.Revision || _language != GuildUiText.Revision || view != _view)
            {
                _snapshot = ExpeditionClient.Revision;
                _language = GuildUiText.Revision;
                _view = view;
                // Resetting the tenths makes the days-left line reformat for the new language or
                // view.
                _backTenths = -1;
                if (view != null)
                {
                    _destination = GuildScoutService.Name(view.DestinationId);
                    _company = GuildScoutService.CompanyName(view.Company);
                    _mode = Tr(view.Mode == ExpeditionMode.Accompany
                        ? "guild_expedition_mode_accompany"
                        : "guild_expedition_mode_dispatch");
                    _phase = ExpeditionText.Phase(view.Phase);
                    _status = Status(view);
                }
            }
            if (view != null && view.Phase == ExpeditionPhase.Dispatched &&
                ZNet.instance != null)
            {
                // Without an environment manager, a day is taken as 1800 seconds.
                float day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
                // The remaining seconds become tenths of a day, rounded and floored at zero. For
                // example, 2700 s left with 1800-second days is 1.5 days, which gives 15 tenths
                // and the text "1.5"; an overdue return shows "0.0".
                int tenths = UnityEngine.Mathf.Max(0,
                    (int)System.Math.Round((view.ReturnTime - ZNet.instance.GetTimeSeconds()) / day * 10d));
                if (tenths != _backTenths)
                {
                    _backTenths = tenths;
                    _back = string.Format(CultureInfo.InvariantCulture,
                        GuildUiText.Get("scout_days"), (tenths / 10f).ToString("0.0", CultureInfo.InvariantCulture));
                }
            }
        }

        internal void Render(IJournalContext context, Player player)
        {
            ExpeditionView view = _view;
            if (context == null || view == null || player == null)
            {
                return;
            }
            // Players who do not own the expedition see the stats and status, but the method
            // returns before any button is drawn.
            bool owner = view.OwnerPlayerId == player.GetPlayerID();
            context.DrawStat(GuildUiText.Get("scout_destination"), _destination);
            context.DrawStat(GuildUiText.Get("scout_company"), _company);
            context.DrawStat(Tr("guild_expedition_mode"), _mode);
            context.DrawStat(Tr("guild_expedition_phase"), _phase);
            if (view.Phase == ExpeditionPhase.Dispatched)
            {
                context.DrawStat(GuildUiText.Get("scout_back_in"), _back);
            }
            if (!string.IsNullOrEmpty(_status))
            {
                context.DrawParagraph(_status);
            }
            if (!owner)
            {
                return;
            }

            bool hasGuides = ExpeditionGuides.Provider != null;
            // Phases without a case here, such as Preparing, Dispatched, ReportPending and
            // Returning, get no buttons.
            switch (view.Phase)
            {
                case ExpeditionPhase.Gathering:
                    // Departing is offered for accompanied trips or guided visits. The button
                    // takes hasGuides as its flag, and a note is shown when no guide provider is
                    // set.
                    if (view.Mode == ExpeditionMode.Accompany || view.GuidedVisit)
                    {
                        if (!hasGuides)
                        {
                            context.DrawParagraph(Tr("guild_expedition_no_guides"));
                        }
                        if (context.DrawButton(Tr("guild_expedition_depart"), hasGuides))
                        {
                            ExpeditionClient.Send(ExpeditionCommandKind.Depart, view);
                        }
                    }
                    // Guided visits keep their mode. Otherwise this button flips between Accompany
                    // and Dispatch and sends the view's revision as the expected one.
                    if (!view.GuidedVisit &&
                        context.DrawButton(Tr(view.Mode == ExpeditionMode.Accompany
                            ? "guild_expedition_switch_dispatch"
                            : "guild_expedition_switch_accompany"), true))
                    {
                        ExpeditionClient.Send(new ExpeditionCommand
                        {
                            Kind = ExpeditionCommandKind.SetMode,
                            ContractId = view.ContractId,
                            ExpectedRevision = view.Revision,
                            Mode = view.Mode == ExpeditionMode.Accompany
                                ? ExpeditionMode.Dispatch
                                : ExpeditionMode.Accompany
                        });
                    }
                    if (context.DrawButton(Tr("guild_expedition_cancel"), true))
                    {
                        // Cancelling goes through the settlement service instead of a client
                        // command.
                        ExpeditionSettlement.Cancel(view);
                    }
                    break;
                case ExpeditionPhase.AccompaniedSearch:
                    if (context.DrawButton(Tr("guild_expedition_order_wait"), true))
                    {
                        // The guide order travels in the command's Player field, as the numeric
                        // value of the order.
                        ExpeditionClient.Send(new ExpeditionCommand
                        {
                            Kind = ExpeditionCommandKind.GuideOrder,
                            ContractId = view.ContractId,
                            Player = (long)ExpeditionGuideOrder.Wait
                        });
                    }
                    if (context.DrawButton(Tr("guild_expedition_order_continue"), true))
                    {
                        ExpeditionClient.Send(new ExpeditionCommand
                        {
                            Kind = ExpeditionCommandKind.GuideOrder,
                            ContractId = view.ContractId,
                            Player = (long)ExpeditionGuideOrder.Continue
                        });
                    }
                    if (context.DrawButton(Tr("guild_expedition_order_return"), true))
                    {
                        // Ordering a return sends a Retreat command for this view.
                        ExpeditionClient.Send(ExpeditionCommandKind.Retreat, view);
                    }
                    break;
                case ExpeditionPhase.GuideAvailable:
                    if (!hasGuides)
                    {
                        context.DrawParagraph(Tr("guild_expedition_no_guides"));
                    }
                    if (context.DrawButton(Tr("guild_expedition_request_guide"), hasGuides))
                    {
                        ExpeditionClient.Send(ExpeditionCommandKind.RequestGuide, view);
                    }
                    if (context.DrawButton(Tr("guild_expedition_dismiss"), true))
                    {
                        // Dismissing the guide finishes the expedition.
                        ExpeditionClient.Send(ExpeditionCommandKind.Finish, view);
                    }
                    break;
                case ExpeditionPhase.Identified:
                    if (context.DrawButton(Tr("guild_expedition_order_wait"), true))
                    {
                        ExpeditionClient.Send(new ExpeditionCommand
                        {
                            Kind = ExpeditionCommandKind.GuideOrder,
                            ContractId = view.ContractId,
                            Player = (long)ExpeditionGuideOrder.Wait
                        });
                    }
                    if (context.DrawButton(Tr("guild_expedition_return_guild"), true))
                    {
                        ExpeditionClient.Send(ExpeditionCommandKind.Finish, view);
                    }
                    break;
            }
        }

        static string Status(ExpeditionView v)
        {
            switch (v.Phase)
            {
                case ExpeditionPhase.Preparing:
                    // While preparing, the status shows whether the booking is paid yet.
                    return Tr(v.Paid ? "guild_expedition_paid" : "guild_expedition_booking");
                case ExpeditionPhase.Gathering:
                    return Tr(v.GuidedVisit ? "guild_expedition_guide_ready" : "guild_expedition_gathering");
                case ExpeditionPhase.AccompaniedSearch:
                    return Tr(v.GuidedVisit && v.Knowledge == ExpeditionKnowledge.Area
                        ? "guild_expedition_searching_area"
                        : "guild_expedition_searching");
                case ExpeditionPhase.Dispatched:
                    return GuildUiText.Get("scout_waiting");
                case ExpeditionPhase.ReportPending:
                    return Tr("guild_expedition_report_pending");
                case ExpeditionPhase.GuideAvailable:
                    return Tr(v.Knowledge == ExpeditionKnowledge.Area
                        ? "guild_expedition_guide_area"
                        : "guild_expedition_guide_exact");
                case ExpeditionPhase.Identified:
                    return Tr("guild_expedition_identified");
                case ExpeditionPhase.Returning:
                    return Tr("guild_expedition_returning");
            }
            // Any phase without a case gets an empty status, and Render skips an empty status.
            return string.Empty;
        }

        static string Tr(string key)
        {
            // The full name is needed because this method, also named Tr, hides the localization
            // class inside this type.
            return Guild.Localization.Tr.Get(key);
        }
    }
}
