/*
 * Builds the guild news board from two sources. The first is real events kept as one encoded
 * string in a shared world record. The second is simulated rumours that GuildNewsRules derives
 * from the world seed and day. RegisterRecord installs the handler that applies add requests to
 * the stored string, and RecordWorldNews sends those requests. GetActiveNews rebuilds the shared
 * ViewCache only when the day, the world seed, the UI text revision or the stored string has
 * changed. Every call returns that same list instance. All working lists are static and are reused
 * across calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.Ranking;
using PRIRONOR.Guild.UI;
using UnityEngine;

namespace PRIRONOR.Guild.News
{
    public static class GuildNewsManager
    {
        /// <summary>
        /// Immutable display form of one news item. Localized date, expiry and preview text are
        /// computed once, at construction. For day 10, the expiry text is formatted with day 17.
        /// </summary>
        public sealed class GuildNewsItem
        {
            public long Day { get; }
            public string Title { get; }
            public string FullText { get; }
            public string Author { get; }
            public string DateText { get; }
            public string ExpiryText { get; }
            public string Preview { get; }
            public bool HasLocation { get; }
            public Vector3 Location { get; }
            public bool IsTriumph { get; }

            public GuildNewsItem(long day, string title, string fullText, bool hasLocation,
                Vector3 location, bool isTriumph, string author = null)
            {
                Day = day;
                Title = title ?? string.Empty;
                FullText = fullText ?? string.Empty;
                Author = author ?? Tr.Get("guild_news_editor");
                DateText = Tr.Format("guild_news_day", day);
                ExpiryText = Tr.Format("guild_news_expires", day + GuildNewsRules.ExpirationDays);
                int br = FullText.IndexOf('\n');
                // Preview is everything before the first newline. For real and simulated items,
                // that is the main event sentence without the appended follow-up paragraphs.
                Preview = br >= 0 ? FullText.Substring(0, br) : FullText;
                HasLocation = hasLocation;
                Location = location;
                IsTriumph = isTriumph;
            }
        }

        /// <summary>
        /// Looked up by name with a single Vector3 parameter. It stays null if no such method
        /// exists, and ShowOnMap then falls back to opening the large map.
        /// </summary>
        private static readonly MethodInfo ShowPoint = AccessTools.Method(typeof(Minimap), "ShowPointOnMap", new[] { typeof(Vector3) });
        /// <summary>
        /// These buffers are shared by every call and reused to avoid allocation. Their contents
        /// are only valid until the next call that fills them.
        /// </summary>
        private static readonly List<GuildNewsRules.NewsEntry> RealNewsCache = new List<GuildNewsRules.NewsEntry>(GuildNewsRules.MaxNewsTotal);
        private static readonly List<GuildNewsRules.SimulatedNewsEvent> SimulatedBuffer = new List<GuildNewsRules.SimulatedNewsEvent>(32);
        private static readonly List<GuildNewsItem> ViewCache = new List<GuildNewsItem>(GuildNewsRules.MaxNewsTotal);
        private static readonly List<Vector3> LocationCandidates = new List<Vector3>(64);

        /// <summary>
        /// Cache keys for ViewCache. A value of -1 never matches a real day, seed or revision, so
        /// Invalidate forces the next GetActiveNews to rebuild.
        /// </summary>
        private static long _lastDay = -1L;
        private static int _lastSeed = -1;
        /// <summary>
        /// Also the input that LoadWorldNews parses, so it must be assigned before LoadWorldNews
        /// runs.
        /// </summary>
        private static string _lastRawGlobalData = null;
        private static int _lastRevision = -1;
        public static long CurrentDay
        {
            get
            {
                // Day 0 means no calendar. GenerateSimulatedWindow then yields nothing, and only
                // real entries dated 0 or 1 survive the expiry check.
                return MTFoundationPlugin.TryGetWorldCalendar(out var calendar)
                    ? calendar.CurrentDate.Day
                    : 0L;
            }
        }
        /// <summary>
        /// Returns 0 when there is no network instance, so simulated news still comes out
        /// deterministic, but not tied to a world.
        /// </summary>
        public static int WorldSeed { get { return ZNet.instance != null ? ZNet.instance.GetWorldUID().GetHashCode() : 0; } }
        private const string RecordKey = "guild.news";
        private const string AddOperation = "guild.news.add";
        /// <summary>
        /// One slot larger than the cap, because Append inserts the new entry before trimming back
        /// to MaxNewsTotal.
        /// </summary>
        private static readonly List<GuildNewsRules.NewsEntry> ServerBuffer = new List<GuildNewsRules.NewsEntry>(GuildNewsRules.MaxNewsTotal + 1);

        /// <summary>
        /// Returns the registration handle, or null when no world record exists. The handler
        /// re-decodes and re-validates the request. It stamps the entry with this side's current
        /// day, not the sender's, and writes only when Append produces a new string.
        /// </summary>
        public static IDisposable RegisterRecord()
        {
            if (!MTFoundationPlugin.TryGetWorldRecord(out var record))
                return null;
            return record.RegisterOperation(AddOperation, (sender, data, writer) =>
            {
                string type, argA, argB;
                if (!GuildNewsRules.TryDecodeRequest(data, out type, out argA, out argB))
                    return;
                long day = CurrentDay;
                string next = GuildNewsRules.Append(writer.Read(RecordKey), type, argA, argB, day, ServerBuffer);
                if (next != null)
                    writer.Write(RecordKey, next);
            });
        }

        /// <summary>
        /// Client entry point. Unknown types are dropped before anything is sent, and EncodeRequest
        /// strips separator characters from every field. An accepted request clears the cache keys,
        /// so the next GetActiveNews rebuilds even if the stored string has not visibly changed
        /// yet.
        /// </summary>
        public static void RecordWorldNews(string type, string argA, string argB)
        {
            if (!GuildNewsRules.IsRealType(type) ||
                !MTFoundationPlugin.TryGetWorldRecord(out var record))
            {
                return;
            }
            if (record.Request(AddOperation, GuildNewsRules.EncodeRequest(type, argA, argB)))
                Invalidate();
        }

        private static void LoadWorldNews(long today)
        {
            GuildNewsRules.Parse(_lastRawGlobalData, RealNewsCache);
            GuildNewsRules.CleanExpiredEntries(RealNewsCache, today);
        }

        private static string StoredNews()
        {
            return MTFoundationPlugin.TryGetWorldRecord(out var record)
                ? record.Read(RecordKey)
                : string.Empty;
        }

        public static void Invalidate()
        {
            _lastDay = -1L;
            _lastSeed = -1;
            _lastRevision = -1;
        }

        /// <summary>
        /// Callers get the shared ViewCache itself. A later call that rebuilds will clear and
        /// refill the list they hold.
        /// </summary>
        public static IReadOnlyList<GuildNewsItem> GetActiveNews()
        {
            long today = CurrentDay;
            int currentSeed = WorldSeed;
            int revision = GuildUiText.Revision;
            string raw = StoredNews();
            if (_lastDay == today && _lastSeed == currentSeed &&
                _lastRevision == revision && string.Equals(raw, _lastRawGlobalData, StringComparison.Ordinal))
            {
                return ViewCache;
            }

            _lastRawGlobalData = raw;
            _lastDay = today;
            _lastSeed = currentSeed;
            _lastRevision = revision;
            ViewCache.Clear();

            LoadWorldNews(today);
            // Real events come first. Their headline and follow-up text are chosen by type key, so
            // a type with no translation shows whatever Tr returns for a missing key.
            for (int i = 0; i < RealNewsCache.Count; i++)
            {
                var entry = RealNewsCache[i];
                if (GuildNewsRules.IsExpired(entry.Day, today)) continue;
                bool hasLocation;
                Vector3 location;
                string text = FormatRealEvent(entry, out hasLocation, out location);
                string headline = Tr.Get("guild_news_headline_" + entry.Type);
                text += "\n\n" + Tr.Get("guild_news_followup_" + entry.Type);
                bool triumph = entry.Type == "jefe" || entry.Type == "rango";
                ViewCache.Add(new GuildNewsItem(entry.Day, headline, text, hasLocation, location, triumph));
            }

            // Simulated rumours are regenerated from the seed and day rather than stored. Every
            // client with the same world UID and day sees the same set.
            GuildNewsRules.GenerateSimulatedWindow(currentSeed, today, SimulatedBuffer);
            for (int i = 0; i < SimulatedBuffer.Count; i++)
            {
                var evt = SimulatedBuffer[i];
                // The event type is already reduced modulo LocationTags.Length, so indexing is in
                // range. The last type has no tags, never resolves a location, and always gets the
                // far-away text.
                bool hasLocation = ResolveLocation(GuildNewsRules.LocationTags[evt.Type], evt.Seed, out var location);
                string biomeText = hasLocation && WorldGenerator.instance != null
                    ? Tr.Get("guild_biome_" + WorldGenerator.instance.GetBiome(location))
                    : Tr.Get("guild_sim_lejos");
                string player = GuildRankingRules.GetAdventurerName(evt.Seed, 2);
                string text = Tr.Format(GuildNewsRules.FormatSimulatedKey(evt.Type, evt.Variant), player, biomeText);
                string headline = Tr.GetAt("guild_news_headlines", evt.Type);
                string context = Tr.GetAt("guild_news_context", evt.Type);
                text += "\n\n" + context + "\n\n" + Tr.Get("guild_news_rumour_note");
                ViewCache.Add(new GuildNewsItem(evt.Day, headline, text, hasLocation, location,
                    evt.Type == 3, Tr.Get("guild_news_scout_author")));
            }

            // Newest first. List.Sort is not stable, so items from the same day can appear in any
            // order.
            ViewCache.Sort((a, b) => b.Day.CompareTo(a.Day));
            // Up to MaxNewsTotal real entries plus up to two simulated items per day over seven
            // days can exceed the cap. The oldest items beyond 24 are cut.
            if (ViewCache.Count > GuildNewsRules.MaxNewsTotal)
                ViewCache.RemoveRange(GuildNewsRules.MaxNewsTotal, ViewCache.Count - GuildNewsRules.MaxNewsTotal);
            return ViewCache;
        }

        private static string FormatRealEvent(GuildNewsRules.NewsEntry entry, out bool hasLocation, out Vector3 location)
        {
            hasLocation = false;
            location = Vector3.zero;
            switch (entry.Type)
            {
                case "jefe":
                    return Tr.Format("guild_news_boss", entry.ArgA, entry.ArgB);
                case "rango":
                    return Tr.Format("guild_news_rank", entry.ArgA, entry.ArgB);
                case "circulo":
                    // ArgB for this type is expected as "x:z:player". For example, "12.5:-40:name"
                    // gives location (12.5, 0, -40) and player "name". With fewer than three
                    // parts, or an empty third part, the text names nobody.
                    string[] data = (entry.ArgB ?? string.Empty).Split(':');
                    string player = data.Length >= 3 && data[2].Length > 0 ? data[2] : Tr.Get("guild_news_circle_nobody");
                    if (data.Length >= 2 && float.TryParse(data[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                        float.TryParse(data[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                    {
                        hasLocation = true;
                        location = new Vector3(x, 0f, y);
                    }
                    string biome = Tr.Get("guild_biome_" + (entry.ArgA ?? string.Empty));
                    return Tr.Format("guild_news_circle", biome, player);
                default:
                    // Only reachable for a type outside the three handled cases, which Parse never
                    // admits.
                    return entry.ArgA;
            }
        }

        /// <summary>
        /// Collects the position of each location instance whose prefab name contains any tag,
        /// ignoring case. It then picks one by seed.
        /// </summary>
        private static bool ResolveLocation(string[] types, int seed, out Vector3 location)
        {
            location = Vector3.zero;
            if (types == null || types.Length == 0 || ZoneSystem.instance == null || ZoneSystem.instance.m_locationInstances == null)
                return false;
            LocationCandidates.Clear();
            foreach (var inst in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (inst.m_location == null) continue;
                string prefab = inst.m_location.m_prefabName;
                if (prefab == null) continue;
                for (int i = 0; i < types.Length; i++)
                {
                    if (prefab.IndexOf(types[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        LocationCandidates.Add(inst.m_position);
                        break;
                    }
                }
            }
            if (LocationCandidates.Count == 0) return false;
            // Sorting by x, then z, makes the choice independent of dictionary enumeration order.
            // The same seed then lands on the same place on every client. For example, seed 10
            // with 3 candidates picks index 1.
            LocationCandidates.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.z.CompareTo(b.z));
            int index = GuildNewsRules.ResolveLocationIndex(seed, LocationCandidates.Count);
            if (index >= 0 && index < LocationCandidates.Count)
            {
                location = LocationCandidates[index];
                return true;
            }
            return false;
        }

        public static void ShowOnMap(Vector3 position)
        {
            var minimap = Minimap.instance;
            if (minimap == null) return;
            if (ShowPoint != null)
                ShowPoint.Invoke(minimap, new object[] { position });
            else
                minimap.SetMapMode(Minimap.MapMode.Large);
        }
    }
}
