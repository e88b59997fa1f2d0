/*
 * Runs the journal as a full-screen IMGUI book. Open gathers per-player labels, picks an identity
 * provider from the registered pages, takes a focus token and marks the window open; Close always
 * releases page-level state and disposes that token. Update handles icon requests, player death
 * and Escape each frame, and OnGUI lays out the shell, chapter rail, page navigation, page body
 * and footer from one scale factor. The packs and chronicle pages are drawn directly, and any
 * other page id is rendered by its registry provider through a shared JournalContextImpl; a
 * provider that throws is remembered per page, so it shows an error sheet instead of failing every
 * frame. SetPage handles page switches by resetting scrolling, cached layout, navigation and
 * detail state before it refreshes the labels and the footer number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Journal.Chronicle;
using PRIRONOR.Journal.Localization;
using PRIRONOR.Journal.Packs;
using UnityEngine;

namespace PRIRONOR.Journal.UI
{
	/// <summary>
	/// Native Journal shell, drawn through IMGUI; no image, atlas or canvas is involved.
	/// </summary>
	public sealed class JournalBookWindow : MonoBehaviour, IModWindow
	{
		/// <summary>
		/// The packs and chronicle pages are drawn by this window rather than by a provider; packs
		/// always takes chapter tab 0 and footer page 1.
		/// </summary>
		public const string PacksPageId = "packs";
		public const string ChroniclePageId = "chronicle";

		/// <summary>
		/// Awake sets this to the latest instance; OnDestroy clears it only while it still points
		/// at this one, so destroying an older window cannot unregister a newer one.
		/// </summary>
		public static JournalBookWindow Instance { get; private set; }
		public bool IsOpen { get; private set; }
		public string ActivePageId
		{
			get { return _activePageId; }
		}

		/// <summary>
		/// Turning off useGUILayout means Unity does not send the Layout pass to OnGUI, so all
		/// drawing here uses explicit rects; OnGUI sets it again on each call.
		/// </summary>
		private void Awake()
		{
			Instance = this;
			useGUILayout = false;
		}

		private void OnDestroy()
		{
			if (Instance == this)
				Instance = null;
			// Closing on destroy and on disable releases the focus token and page state, so focus
			// is not left held by a window that no longer draws.
			Close(FocusCloseReason.PluginDisabled);
		}

		private void OnDisable()
		{
			Close(FocusCloseReason.PluginDisabled);
		}

		/// <summary>
		/// Also used to jump to a page while already open: a target id changes page with animation
		/// only if the book was open, and the one-time steps (ambience, focus, fade, scroll reset)
		/// run only on the closed-to-open transition. Typography and navigation style are prepared
		/// first; nothing after the player check runs for a missing or dead player.
		/// </summary>
		public void Open(string targetPageId = null)
		{
			long openStarted = Stopwatch.GetTimestamp();
			JournalTypography.Load();
			_context.PrepareNavigationStyle();
			Player player = Player.m_localPlayer;
			if (player == null || player.IsDead()) return;

			string language = global::Localization.instance != null ? global::Localization.instance.GetSelectedLanguage() : string.Empty;
			// Cached page snapshots are invalidated only when the local player object or the
			// selected language differs from the last open, so reopening for the same player and
			// language reuses them.
			if (_snapshotPlayer != player || _snapshotLanguage != language)
			{
				_snapshotPlayer = player;
				_snapshotLanguage = language;
				IJournalPageRegistry registry;
				if (MTFoundationPlugin.TryGetJournal(out registry) && registry is IJournalPageSnapshotRegistry snapshots)
					snapshots.InvalidatePages();
			}

			// Resolved again on every open: the first page in registry order whose provider also
			// implements IJournalIdentityProvider is used, and if there is none it stays null and
			// the header shows the plain player name.
			_identityProvider = null;
			if (MTFoundationPlugin.TryGetJournal(out IJournalPageRegistry pages))
			{
				IReadOnlyList<JournalPageDescriptor> descriptors = pages.GetAllPages();
				for (int index = 0; index < descriptors.Count; index++)
				{
					IJournalPageProvider candidate;
					if (!pages.TryGetProvider(descriptors[index].PageId, out candidate)
						|| !(candidate is IJournalIdentityProvider identityProvider))
						continue;

					_identityProvider = identityProvider;
					break;
				}
			}

			CaptureOpeningContext(player);
			RefreshShellLabels(player);
			UpdatePageNumber();
			_packsPage.Prepare();
			if (!string.IsNullOrEmpty(targetPageId))
				SetPage(targetPageId, animate: IsOpen);

			if (!IsOpen)
			{
				// The ambience is told the current page without animation, and the page number is
				// recomputed once the labels are final.
				JournalAmbience.OnPageChanged(_activePageId, false);
				UpdatePageNumber();
				if (MTFoundationPlugin.TryGetFocus(out IFocusService focus))
					_focusToken = focus.Acquire(this);
				IsOpen = true;
				_openTime = Time.unscaledTime;
				// Tells OnGUI to time the path from openStarted to the first Repaint; that check
				// uses its own 100 ms threshold, separate from the 40 ms preparation warning
				// below.
				_measureOpeningPaint = true;
				_openingStarted = openStarted;
				_pageScroll.Reset();
			}
			// Converts timestamp ticks to milliseconds: 400,000 ticks at a 10 MHz frequency gives
			// 40.0 ms, which just reaches the warning threshold.
			double openMs = (Stopwatch.GetTimestamp() - openStarted) * 1000.0 / Stopwatch.Frequency;
			if (openMs >= 40.0)
				UnityEngine.Debug.LogWarning("MT.Journal: slow open preparation (ms): " + openMs.ToString("F1", CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// The settings search is released even when the page does not change. On a real change,
		/// scroll, cached layout, pack drag, page navigation and detail selection are all reset
		/// before labels, ambience and the footer number follow the new id.
		/// </summary>
		private void SetPage(string pageId, bool animate)
		{
			ReleaseSettingsSearch();
			if (string.Equals(_activePageId, pageId, StringComparison.Ordinal)) return;

			_activePageId = pageId;
			_pageScroll.Reset();
			ResetPageLayout();
			_packsPage.CancelDrag();
			_context.ResetPageNavigation();
			_context.ClearDetails();
			RefreshShellLabels(Player.m_localPlayer);
			JournalAmbience.OnPageChanged(pageId, animate);
			UpdatePageNumber();
		}

		/// <summary>
		/// Packs is page 1, and registry pages follow from 2 in GetAllPages order, so the third
		/// descriptor (index 2) is page 4. Chronicle, or any id not in the registry, gets 0, which
		/// produces an empty footer label.
		/// </summary>
		private void UpdatePageNumber()
		{
			int number = _activePageId == PacksPageId ? 1 : 0;
			if (number == 0 && MTFoundationPlugin.TryGetJournal(out IJournalPageRegistry pages))
			{
				IReadOnlyList<JournalPageDescriptor> descriptors = pages.GetAllPages();
				for (int index = 0; index < descriptors.Count; index++)
				{
					if (!string.Equals(descriptors[index].PageId, _activePageId, StringComparison.Ordinal)) continue;
					number = 2 + index;
					break;
				}
			}

			if (number <= 0)
			{
				_pageNumberLabel = string.Empty;
				return;
			}

			string formatted = number.ToString(CultureInfo.InvariantCulture);
			// With a title, the localized footer format receives the number as {0} and the title
			// as {1}; without one the label falls back to a bare form such as "— 4 —".
			_pageNumberLabel = string.IsNullOrEmpty(_activePageTitle) ? "— " + formatted + " —"
				: string.Format(CultureInfo.InvariantCulture, Tr.Get("journal_page_footer_format"), formatted, _activePageTitle);
		}

		/// <summary>
		/// Closes only when no page is requested or the requested page is already showing; asking
		/// for a different page while open switches to it through Open instead of closing.
		/// </summary>
		public void Toggle(string targetPageId = null)
		{
			if (IsOpen && (string.IsNullOrEmpty(targetPageId) || _activePageId == targetPageId))
				Close(FocusCloseReason.UserDismissed);
			else
				Open(targetPageId);
		}

		private static void ReleaseSettingsSearch()
		{
			JournalSettingsPage.ReleaseSearch();
		}

		/// <summary>
		/// The page-level cleanup runs on every call, including repeated calls from OnDisable
		/// followed by OnDestroy; the early return leaves IsOpen and the token untouched when there
		/// is nothing left to release.
		/// </summary>
		public void Close(FocusCloseReason reason)
		{
			ReleaseSettingsSearch();
			_packsPage.ReleaseUsage();
			_packsPage.CancelDrag();
			_context.ResetPageNavigation();
			if (!IsOpen && _focusToken == null) return;
			IsOpen = false;
			_focusToken?.Dispose();
			_focusToken = null;
		}

		private void Update()
		{
			// Icon requests are processed every frame, ahead of the IsOpen check, so they continue
			// while the book is closed.
			JournalIconRequests.Process();
			if (!IsOpen) return;
			Player player = Player.m_localPlayer;
			if (player == null || player.IsDead())
			{
				Close(FocusCloseReason.PlayerDeath);
				return;
			}

			// Escape is checked through both Unity's Input and the game's ZInput, and the
			// foundation is told the key was consumed. An open detail view is dismissed first, so
			// closing the book then takes a second Escape.
			if (Input.GetKeyDown(KeyCode.Escape) || (ZInput.instance != null && ZInput.GetKeyDown(KeyCode.Escape, false)))
			{
				MTFoundationPlugin.NotifyEscapeConsumed();
				if (_context.TryDismissDetail()) return;
				Close(FocusCloseReason.Escape);
				return;
			}
		}

		/// <summary>
		/// Header context is fixed at open time. The date exists only when a world calendar service
		/// is registered, and the header becomes "date · place" or just the place, so it does not
		/// follow the player between biomes until the next Open.
		/// </summary>
		private void CaptureOpeningContext(Player player)
		{
			_openingDateLabel = string.Empty;
			_openingPlaceLabel = string.Empty;
			if (MTFoundationPlugin.TryGetWorldCalendar(out IWorldCalendarService calendar))
			{
				WorldDate date = calendar.CurrentDate;
				string season = Tr.Get(JournalOpeningContextRules.SeasonKey(date.Season));
				_openingDateLabel = string.Format(CultureInfo.InvariantCulture, Tr.Get("journal_world_date_format"),
					date.DayOfSeason, season, date.Year);
			}

			// Without a player the biome is None, which still goes through BiomeKey and Tr.Get to
			// produce a place string.
			Heightmap.Biome biome = player != null ? player.GetCurrentBiome() : Heightmap.Biome.None;
			string place = Tr.Get(JournalOpeningContextRules.BiomeKey(biome.ToString()));
			_openingPlaceLabel = string.Format(CultureInfo.InvariantCulture, Tr.Get("journal_current_place_format"), place);
			_headerLabel = string.IsNullOrEmpty(_openingDateLabel) ? place : _openingDateLabel + " · " + place;
		}

		/// <summary>
		/// Returns one shared static style that is reconfigured on every call, so a returned style
		/// is valid only until the next GetStyle call, and callers pass it straight to GUI.Label or
		/// CalcSize. Wrapping is off, text is clipped to its rect, and the font size is scaled
		/// through JournalLayoutRules.FontSize.
		/// </summary>
		private static GUIStyle GetStyle(int size, FontStyle style, TextAnchor align, Color color, float scale)
		{
			if (_bookLabelStyle == null) _bookLabelStyle = new GUIStyle(JournalTypography.Label());
			_bookLabelStyle.wordWrap = false;
			_bookLabelStyle.clipping = TextClipping.Clip;
			_bookLabelStyle.fontSize = JournalLayoutRules.FontSize(size, scale);
			_bookLabelStyle.fontStyle = style;
			_bookLabelStyle.alignment = align;
			_bookLabelStyle.normal.textColor = color;
			return _bookLabelStyle;
		}

		/// <summary>
		/// Draws one tab per registry page plus the packs tab at index 0, in two passes: the first
		/// measures natural widths and where the active tab starts, the second draws the visible
		/// tabs inside a clipped group. When the tabs fit, the spare width is shared equally, so an
		/// area 1000 wide holding 700 of tabs and gaps across 5 tabs adds 60 to each; when they
		/// overflow, 30*s arrows flank a scrollable viewport.
		/// </summary>
		private float DrawChapterNavbar(Rect area, float s)
		{
			IJournalPageRegistry registry;
			MTFoundationPlugin.TryGetJournal(out registry);
			IReadOnlyList<JournalPageDescriptor> pages = registry != null ? registry.GetAllPages() : null;
			int count = (pages != null ? pages.Count : 0) + 1;
			float gap = 3f * s;
			float height = 44f * s;
			area.height = height;
			GUIStyle style = GetStyle(15, FontStyle.Bold, TextAnchor.MiddleLeft, ShellSoft, s);

			float natural = 0f, activeStart = 0f, activeWidth = 0f;
			for (int index = 0; index < count; index++)
			{
				string tabPageId, tabTitle, tabIcon;
				ChapterAt(index, pages, out tabPageId, out tabTitle, out tabIcon);
				float width = ChapterWidth(tabTitle, style, s);
				if (string.Equals(tabPageId, _activePageId, StringComparison.Ordinal)) { activeStart = natural; activeWidth = width; }
				natural += width + (index < count - 1 ? gap : 0f);
			}
			bool overflows = natural > area.width;
			float arrowWidth = overflows ? 30f * s : 0f;
			Rect viewport = new Rect(area.x + arrowWidth, area.y, JournalNavbarRules.ViewportWidth(area.width, natural, s), height);
			float fillerWidth = overflows ? 0f : Mathf.Max(0f, area.width - natural) / count;
			// Once filler is added, the content width equals the area width, matching the widened
			// tabs drawn below.
			if (!overflows) natural = area.width;
			// Reveal runs only when the active page, the page list instance, the viewport width or
			// the content width changes, so wheel or arrow scrolling by the user is kept between
			// frames; RefreshShellLabels nulls _chapterRevealPageId to force it. The offset is
			// clamped on every call regardless.
			if (_chapterRevealPageId != _activePageId || !ReferenceEquals(_chapterSnapshot, pages)
				|| _chapterViewportWidth != viewport.width || _chapterContentWidth != natural)
			{
				_chapterOffset = JournalNavbarRules.Reveal(_chapterOffset, activeStart, activeWidth, viewport.width, natural);
				_chapterRevealPageId = _activePageId;
				_chapterSnapshot = pages;
				_chapterViewportWidth = viewport.width;
				_chapterContentWidth = natural;
			}
			_chapterOffset = JournalNavbarRules.ClampOffset(_chapterOffset, viewport.width, natural);

			Event current = Event.current;
			if (current.type == EventType.Repaint)
				JournalContextImpl.DrawRect(area, ShellRail);

			if (overflows)
			{
				if (current.type == EventType.ScrollWheel && area.Contains(current.mousePosition))
				{
					// The wheel scrolls along whichever axis has the larger delta, scaled by the
					// 44*s rail height, and the event is consumed so nothing else handles it.
					float motion = Mathf.Abs(current.delta.x) > Mathf.Abs(current.delta.y) ? current.delta.x : current.delta.y;
					_chapterOffset = JournalNavbarRules.ClampOffset(_chapterOffset + motion * 44f * s, viewport.width, natural);
					current.Use();
				}
				// The left arrow is enabled while any tabs are hidden to the left; the right arrow
				// is enabled while the offset is short of content width minus viewport width.
				DrawChapterArrow(new Rect(area.x, area.y, arrowWidth, height), -1, _chapterOffset > 0f, viewport.width, natural, s);
				DrawChapterArrow(new Rect(viewport.xMax, area.y, arrowWidth, height), 1, _chapterOffset < natural - viewport.width, viewport.width, natural, s);
			}

			// Hover is tested in screen space before BeginGroup, so tabs clipped outside the
			// viewport, including under the arrows, cannot be hovered or clicked; inside the
			// group, mouse positions are group-relative.
			bool interactive = viewport.Contains(current.mousePosition);
			GUI.BeginGroup(viewport);
			try
			{
				float x = -_chapterOffset;
				for (int index = 0; index < count; index++)
				{
					string tabPageId, tabTitle, tabIcon;
					ChapterAt(index, pages, out tabPageId, out tabTitle, out tabIcon);
					// The style is fetched again on each iteration because DrawChapterRow
					// reconfigures the shared style, for example to normal weight, which would
					// change the measured width.
					float width = ChapterWidth(tabTitle, GetStyle(15, FontStyle.Bold, TextAnchor.MiddleLeft, ShellSoft, s), s) + fillerWidth;
					// Only tabs that overlap the viewport are drawn, but x advances for every tab,
					// so positions match the measuring pass.
					if (x + width > 0f && x < viewport.width)
						DrawChapterRow(new Rect(x, 0f, width, height), tabPageId, tabTitle, tabIcon, s, interactive);
					x += width + gap;
				}
			}
			finally
			{
				GUI.EndGroup();
			}
			return height;
		}

		/// <summary>
		/// Maps a rail index to its page: 0 is the built-in packs tab, and every other index reads
		/// pages[index - 1]. A descriptor without an icon id uses its category key as the icon.
		/// </summary>
		private void ChapterAt(int index, IReadOnlyList<JournalPageDescriptor> pages, out string pageId, out string title, out string icon)
		{
			if (index == 0)
			{
				pageId = PacksPageId; title = Tr.Get("journal_nav_packs"); icon = "equipped_skills"; return;
			}
			JournalPageDescriptor page = pages[index - 1];
			pageId = page.PageId; title = ShortNavbarTitle(page.PageId, page.TitleKey);
			icon = string.IsNullOrEmpty(page.IconId) ? page.CategoryKey : page.IconId;
		}

		/// <summary>
		/// Known page ids get a shorter rail label key; any other page uses its own title key.
		/// </summary>
		private static string ShortNavbarTitle(string pageId, string titleKey)
		{
			switch (pageId)
			{
				case "first_steps": return Tr.Get("journal_nav_guide");
				case "sword_techniques": return Tr.Get("journal_nav_combat");
				case "magic_grimoire": return Tr.Get("journal_nav_grimoire");
				case "touki_progress": return Tr.Get("journal_nav_body");
				case "armormk": return Tr.Get("journal_nav_armormk");
				case "guild_missions": return Tr.Get("journal_nav_guild");
				case "trade_merchant": return Tr.Get("journal_nav_trade");
				case "settings": return Tr.Get("journal_nav_settings");
				default: return Tr.Get(titleKey);
			}
		}

		/// <summary>
		/// The measured text width is rounded up before TabWidth turns it into a tab width for
		/// scale s; one GUIContent is reused for every measurement.
		/// </summary>
		private float ChapterWidth(string title, GUIStyle style, float s)
		{
			_chapterMeasure.text = title;
			return JournalNavbarRules.TabWidth(Mathf.Ceil(style.CalcSize(_chapterMeasure).x), s);
		}

		/// <summary>
		/// Draws a chevron from nine 2*s squares: step runs from -4 to 4, and each square's x
		/// shifts by direction*(2-|step|)*s, so the middle square sits 2*s toward the arrow's
		/// direction and the two ends sit 2*s away from it. A left click scrolls by 70% of the
		/// viewport when scrolling is available, and is consumed even when it is not.
		/// </summary>
		private void DrawChapterArrow(Rect area, int direction, bool available, float viewportWidth, float contentWidth, float s)
		{
			Event current = Event.current;
			bool hover = area.Contains(current.mousePosition);
			if (current.type == EventType.Repaint)
			{
				if (hover && available) JournalContextImpl.DrawRect(area, ShellSelected);
				Color color = available ? ShellText : ShellBorder;
				for (int step = -4; step <= 4; step++)
					JournalContextImpl.DrawRect(new Rect(area.center.x + direction * (2f - Mathf.Abs(step)) * s,
						area.center.y + step * s, 2f * s, 2f * s), color);
			}
			if (hover && current.type == EventType.MouseDown && current.button == 0)
			{
				if (available) _chapterOffset = JournalNavbarRules.ClampOffset(_chapterOffset + direction * viewportWidth * 0.7f, viewportWidth, contentWidth);
				current.Use();
			}
		}

		/// <summary>
		/// A selected tab gets a filled background with gold bars, 2*s at the top and 3*s at the
		/// bottom; a hovered tab gets the wood fill. Unselected tabs get a faint right-edge divider
		/// at 45% opacity, inset 8*s top and bottom. A left click on a hovered row switches page
		/// with animation.
		/// </summary>
		private void DrawChapterRow(Rect row, string pageId, string text, string iconId, float s, bool interactive)
		{
			bool selected = string.Equals(pageId, _activePageId, StringComparison.Ordinal);
			Event current = Event.current;
			bool hover = interactive && row.Contains(current.mousePosition);
			if (current.type == EventType.Repaint)
			{
				if (selected || hover) JournalContextImpl.DrawRect(row, selected ? ShellSelected : ShellWood);
				if (selected)
				{
					JournalContextImpl.DrawRect(new Rect(row.x, row.y, row.width, 2f * s), ShellGold);
					JournalContextImpl.DrawRect(new Rect(row.x, row.yMax - 3f * s, row.width, 3f * s), ShellGold);
				}
				else
				{
					JournalContextImpl.DrawRect(new Rect(row.xMax - Mathf.Max(1f, s), row.y + 8f * s,
						Mathf.Max(1f, s), row.height - 16f * s), new Color(ShellBorder.r, ShellBorder.g, ShellBorder.b, 0.45f));
				}
				float iconSize = 22f * s;
				JournalIcons.Draw(iconId, new Rect(row.x + 8f * s, row.center.y - iconSize * 0.5f, iconSize, iconSize));
				GUI.Label(new Rect(row.x + 34f * s, row.y + 2f * s, Mathf.Max(0f, row.width - 40f * s), row.height - 4f * s),
					text, GetStyle(15, selected ? FontStyle.Bold : FontStyle.Normal, TextAnchor.MiddleLeft,
						selected ? ShellText : ShellSoft, s));
			}
			if (hover && current.type == EventType.MouseDown && current.button == 0)
			{
				SetPage(pageId, animate: true);
				current.Use();
			}
		}

		/// <summary>
		/// Chronicle and packs are drawn directly; any other id is rendered by its registry
		/// provider, and an id with no provider is resolved to a fallback page.
		/// </summary>
		private void DrawPageContent(Player player, Rect area, float s)
		{
			if (_activePageId == ChroniclePageId)
			{
				DrawChronicle(player, area, s);
				return;
			}
			if (_activePageId == PacksPageId)
			{
				_packsPage.Draw(player, area, s);
				return;
			}

			IJournalPageProvider provider = null;
			if (MTFoundationPlugin.TryGetJournal(out IJournalPageRegistry registry)
				&& registry.TryGetProvider(_activePageId, out provider))
			{
				long playerId = player.GetPlayerID();
				Rect pageArea = area;
				Rect detailArea = default(Rect);
				// With a selected power the area splits. At 750 or more wide, the detail sits on
				// the right at min(410*s, 40% of the width), so at width 1000 and s = 1 it is 400
				// wide and the page keeps 582 after the 18*s gap; narrower areas stack the detail
				// under a page 46% as tall.
				if (_context.HasSelectedPower(_activePageId))
				{
					float gapWidth = 18f * s;
					if (area.width >= 750f)
					{
						float width = Mathf.Min(410f * s, area.width * 0.40f);
						pageArea.width -= width + gapWidth;
						detailArea = new Rect(pageArea.xMax + gapWidth, area.y, width, area.height);
					}
					else
					{
						pageArea.height = area.height * 0.46f;
						detailArea = new Rect(area.x, pageArea.yMax + gapWidth, area.width, area.height - pageArea.height - gapWidth);
					}
				}
				// The detail viewport is set even when nothing is selected, using an empty rect;
				// if HandlePowerDetailClose reports a close, nothing more is drawn for this event.
				_context.SetDetailViewport(detailArea, s, _activePageId);
				if (_context.HandlePowerDetailClose()) return;
				// The page is laid out 18*s narrower than its area. The layout key compares this
				// width and the scale with tolerances of 0.5 and 0.001, and any change resets
				// scrolling and assumes the content is exactly the visible height until the next
				// Repaint measures it.
				float pageWidth = pageArea.width - 18f * s;
				if (_layoutProvider != provider || !string.Equals(_layoutPageId, _activePageId, StringComparison.Ordinal)
					|| _layoutPlayerId != playerId || Mathf.Abs(_layoutWidth - pageWidth) > 0.5f || Mathf.Abs(_layoutScale - s) > 0.001f)
				{
					_layoutProvider = provider; _layoutPageId = _activePageId; _layoutPlayerId = playerId;
					_layoutWidth = pageWidth; _layoutScale = s;
					_pageContentHeight = pageArea.height;
					_pageScroll.Reset();
				}

				// Failures are remembered per page id in a static map, together with the provider
				// instance. A different provider for the same id clears the entry and is rendered
				// again, while the same provider keeps showing the error sheet without RenderPage
				// being called.
				bool knownFailure = FailedPageProviders.TryGetValue(_activePageId, out IJournalPageProvider knownProvider);
				bool failedProvider = knownFailure && ReferenceEquals(knownProvider, provider);
				if (knownFailure && !failedProvider) FailedPageProviders.Remove(_activePageId);
				if (failedProvider) _pageScroll.Reset();
				// Settings owns its search boxes while GUI has keyboard focus.
				// Key clicks must reach the focused field, including Backspace,
				// rather than becoming Journal page scrolling.
				_pageScroll.HandleInput(pageArea, _pageContentHeight, s,
					keyboard: !JournalSettingsPage.HasSearchFocus);
				GUI.BeginGroup(pageArea);
				try
				{
					if (failedProvider)
						DrawProviderFailure(playerId, pageWidth, pageArea.height, s, Vector2.zero);
					else
					{
						// The context starts at x 0 and at y minus the scroll offset, so providers
						// draw in scrolled group coordinates.
						_context.Reset(playerId, 0f, -_pageScroll.Offset, pageWidth, s);
						try
						{
							provider.RenderPage(_activePageId, _context);
							_context.EndSheets();
						}
						catch (Exception error)
						{
							// A provider that throws is recorded, logged, and replaced by the
							// error sheet in the same event; later events skip it through the
							// failure map.
							FailedPageProviders[_activePageId] = provider;
							UnityEngine.Debug.LogError("Journal page '" + _activePageId + "' failed: " + error);
							_pageScroll.Reset();
							DrawProviderFailure(playerId, pageWidth, pageArea.height, s, Vector2.zero);
						}
					}
					// Content height is measured only on Repaint, from the final context Y plus
					// the scroll offset, with 8*s of padding passed to ContentHeight; scroll input
					// earlier in the event uses the value from the previous measurement.
					if (Event.current.type == EventType.Repaint)
						_pageContentHeight = JournalLayoutRules.ContentHeight(pageArea.height, _context.Y + _pageScroll.Offset, 8f * s);
				}
				finally
				{
					GUI.EndGroup();
				}
				_pageScroll.DrawBar(pageArea, _pageContentHeight, s);
				// Pending power detail is flushed only after a successful render, outside the
				// clipping group.
				if (!failedProvider) _context.FlushPowerDetail();
				return;
			}

			// With no provider for the id, the selection rules choose a fallback. Switching to it
			// resets scroll, layout, navigation, labels and number directly rather than through
			// SetPage, so ambience, settings search and detail selection are left as they are.
			string fallbackId = JournalPageSelectionRules.Resolve(_activePageId, false);
			if (!string.Equals(_activePageId, fallbackId, StringComparison.Ordinal))
			{
				_activePageId = fallbackId;
				_pageScroll.Reset();
				ResetPageLayout();
				_context.ResetPageNavigation();
				RefreshShellLabels(player);
				UpdatePageNumber();
			}

			if (string.Equals(_activePageId, ChroniclePageId, StringComparison.Ordinal))
			{
				DrawChronicle(player, area, s);
				return;
			}

			// When the fallback is neither chronicle nor a provider page, a centred unavailable
			// message fills the area.
			GUI.Label(area, Tr.Get("journal_page_unavailable"),
				GetStyle(16, FontStyle.Normal, TextAnchor.MiddleCenter, JournalContextImpl.SoftInkColor, s));
		}

		/// <summary>
		/// Entries come from the chronicle service for this player's id, or an empty array when the
		/// registry or the service is absent; the page shares the window's scroll state.
		/// </summary>
		private void DrawChronicle(Player player, Rect area, float scale)
		{
			IReadOnlyList<JournalChronicleEntry> entries =
				MTFoundationPlugin.TryGetJournalChronicle(out IJournalChronicleRegistry registry)
					&& registry.TryGet(out IJournalChronicleService service)
				? service.GetEntries(player.GetPlayerID())
				: Array.Empty<JournalChronicleEntry>();
			_chroniclePage.Draw(player, area, scale, entries, _pageScroll);
		}

		/// <summary>
		/// Clears the layout key and the content height, so the next provider draw sees a changed
		/// key and resets its scroll state.
		/// </summary>
		private void ResetPageLayout()
		{
			_layoutPageId = null; _layoutProvider = null; _layoutPlayerId = -1L;
			_layoutWidth = -1f; _layoutScale = -1f; _pageContentHeight = 0f;
		}

		/// <summary>
		/// Draws a paper sheet with the localized error title and body, inset 16*s and 18*s, then
		/// sets the context Y to the full height so the measured content matches the visible page.
		/// The scroll argument offsets the sheet; both callers pass zero.
		/// </summary>
		private void DrawProviderFailure(long playerId, float width, float height, float scale, Vector2 scroll)
		{
			Rect paper = new Rect(scroll.x, scroll.y, width, height);
			JournalContextImpl.DrawRect(paper, new Color(0.88f, 0.82f, 0.70f, 0.97f));
			_context.Reset(playerId, paper.x + 16f * scale, paper.y + 18f * scale,
				Mathf.Max(0f, width - 32f * scale), scale);
			_context.DrawTitle(Tr.Get("journal_page_error_title"));
			_context.DrawParagraph(Tr.Get("journal_page_error_body"));
			_context.Y = height;
		}

		/// <summary>
		/// Rebuilds the cached header text for the current page and player, and nulls the reveal id
		/// so the chapter rail brings the active tab back into view. An identity from the provider
		/// can replace the player name with its alias and supplies rank and icon. The active title
		/// starts from the built-in names or the shell title and is then overridden by the matching
		/// registry descriptor.
		/// </summary>
		private void RefreshShellLabels(Player player)
		{
			_chapterRevealPageId = null;
			_shellTitle = Tr.Get("journal_title");
			_controlsText = Tr.Get("journal_controls_hint");
			_chronicleTitle = Tr.Get("journal_page_chronicle");
			_packsTitle = Tr.Get("journal_page_packs");
			_playerNameText = player != null ? player.GetPlayerName() : string.Empty;
			_identityRankText = string.Empty;
			_identityIconId = string.Empty;
			if (player != null && _identityProvider != null
				&& _identityProvider.TryGetIdentity(player.GetPlayerID(), out JournalIdentity identity))
			{
				if (!string.IsNullOrEmpty(identity.Alias)) _playerNameText = identity.Alias;
				_identityRankText = identity.Rank ?? string.Empty;
				_identityIconId = identity.IconId ?? string.Empty;
			}
			_activePageTitle = _activePageId == ChroniclePageId ? _chronicleTitle : _activePageId == PacksPageId ? _packsTitle : _shellTitle;
			// Pages that are neither packs nor registered use the chronicle icon id; the registry
			// loop below replaces it for registered pages.
			_activePageIconId = _activePageId == ChroniclePageId ? ChroniclePageId : (_activePageId == PacksPageId ? "equipped_skills" : ChroniclePageId);
			if (MTFoundationPlugin.TryGetJournal(out IJournalPageRegistry pages))
			{
				IReadOnlyList<JournalPageDescriptor> descriptors = pages.GetAllPages();
				for (int index = 0; index < descriptors.Count; index++)
				{
					if (!string.Equals(descriptors[index].PageId, _activePageId, StringComparison.Ordinal)) continue;
					_activePageTitle = Tr.Get(descriptors[index].TitleKey);
					_activePageIconId = string.IsNullOrEmpty(descriptors[index].IconId)
						? descriptors[index].CategoryKey : descriptors[index].IconId;
					break;
				}
			}
		}

		/// <summary>
		/// Everything is sized from one scale factor applied to a 1340 by 840 book centred on
		/// screen. GUI.color and GUI.depth are changed for the book and restored in finally, even
		/// if a page throws.
		/// </summary>
		private void OnGUI()
		{
			useGUILayout = false;
			if (!IsOpen || Player.m_localPlayer == null) return;
			Event current = Event.current;
			if (current.type == EventType.Layout) return;

			float s = JournalLayoutRules.FitScale(Screen.width, Screen.height);
			float width = BookWidth * s;
			float height = BookHeight * s;
			Rect frame = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
			Color previousColor = GUI.color;
			int previousDepth = GUI.depth;
			try
			{
				GUI.depth = BookDepth;
				// Fades in over 0.18 s of unscaled time, so 0.09 s after opening alpha is 0.5 and
				// the backdrop is at 0.36 opacity. The backdrop is painted under a white GUI.color
				// so only its own alpha applies.
				float alpha = Mathf.Clamp01((Time.unscaledTime - _openTime) / 0.18f);
				GUI.color = Color.white;
				if (current.type == EventType.Repaint)
					JournalContextImpl.DrawRect(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0.025f, 0.02f, 0.018f, 0.72f * alpha));
				GUI.color = new Color(1f, 1f, 1f, alpha);

				// A 44px tabs rail sits below the title/identity strip,
				// above the page navigation and the page.
				float navHeight = 44f * s;
				// At s = 1 the rail starts 56 below the frame top, the body 102 below it and the
				// footer 32 above the bottom, so an 840-high frame leaves a 706-high body.
				float navTop = frame.y + 56f * s;
				float bodyTop = navTop + navHeight + 2f * s;
				float footerTop = frame.yMax - 32f * s;
				float bodyHeight = Mathf.Max(0f, footerTop - bodyTop);
				PaintShell(frame, navTop, navHeight, bodyTop, bodyHeight, footerTop, s, alpha);

				Rect top = new Rect(frame.x + 16f * s, frame.y + 5f * s, frame.width - 32f * s, 48f * s);
				DrawShellHeader(top, s);
				DrawChapterNavbar(new Rect(frame.x + 3f * s, navTop, frame.width - 6f * s, navHeight), s);

				// When the page navigation is collapsed, the content below
				// reclaims its width.
				Rect nav = new Rect(frame.x + 3f * s, bodyTop, 194f * s, bodyHeight);
				// The navigation panel is 194*s wide at the left of the body; content starts 18*s
				// to its right and 12*s below the body top, and stops 18*s short of the frame
				// edge.
				Rect content = new Rect(nav.xMax + 18f * s, bodyTop + 12f * s, frame.xMax - 18f * s - (nav.xMax + 18f * s), Mathf.Max(0f, bodyHeight - 20f * s));
				_context.SetNavigationViewport(nav, s);
				// DrawPageNavigation reports whether the panel is expanded. When it is not, the
				// paper frame starts at the frame edge and content spans the book with 22*s
				// margins.
				bool navExpanded = _context.DrawPageNavigation();
				if (!navExpanded)
					content = new Rect(frame.x + 22f * s, bodyTop + 12f * s, frame.width - 44f * s, Mathf.Max(0f, bodyHeight - 20f * s));
				float paperLeft = (navExpanded ? nav.xMax : frame.x + 3f * s) + 6f * s;
				PaintPageFrame(new Rect(paperLeft, bodyTop + 6f * s, frame.xMax - 9f * s - paperLeft, bodyHeight - 12f * s), s);
				// A navigation change taken here resets scrolling before the page content draws in
				// the same event.
				if (_context.TakeNavigationChange()) _pageScroll.Reset();
				DrawPageContent(Player.m_localPlayer, content, s);
				DrawShellFooter(new Rect(frame.x + 18f * s, footerTop + 2f * s, frame.width - 36f * s, 26f * s), s);
			}
			finally
			{
				GUI.color = previousColor;
				GUI.depth = previousDepth;
				// The first Repaint after opening logs a warning when the time from Open to first
				// paint reached 100 ms; the flag is cleared, so this is measured once per open.
				if (_measureOpeningPaint && current.type == EventType.Repaint)
				{
					_measureOpeningPaint = false;
					double openingMs = (Stopwatch.GetTimestamp() - _openingStarted) * 1000.0 / Stopwatch.Frequency;
					if (openingMs >= 100.0)
						UnityEngine.Debug.LogWarning("MT.Journal: first visible frame after opening (ms): " + openingMs.ToString("F1", CultureInfo.InvariantCulture));
				}
			}
		}

		/// <summary>
		/// Paints on Repaint only, in back-to-front layers: border, wood inset by 2*s, a line s
		/// thick above the rail, the rail, a 2*s line above the body, the paper body, and a footer
		/// divider at least 1 pixel thick.
		/// </summary>
		private static void PaintShell(Rect frame, float navTop, float navHeight, float bodyTop, float bodyHeight, float footerTop, float s, float alpha)
		{
			if (Event.current.type != EventType.Repaint) return;
			JournalContextImpl.DrawRect(frame, ShellBorder);
			JournalContextImpl.DrawRect(new Rect(frame.x + 2f * s, frame.y + 2f * s, frame.width - 4f * s, frame.height - 4f * s), ShellWood);
			JournalContextImpl.DrawRect(new Rect(frame.x + 3f * s, navTop - s, frame.width - 6f * s, s), ShellBorder);
			JournalContextImpl.DrawRect(new Rect(frame.x + 3f * s, navTop, frame.width - 6f * s, navHeight), ShellRail);
			JournalContextImpl.DrawRect(new Rect(frame.x + 3f * s, bodyTop - 2f * s, frame.width - 6f * s, 2f * s), ShellBorder);
			JournalContextImpl.DrawRect(new Rect(frame.x + 3f * s, bodyTop, frame.width - 6f * s, bodyHeight), ShellPaper);
			JournalContextImpl.DrawRect(new Rect(frame.x + 3f * s, footerTop, frame.width - 6f * s, Mathf.Max(1f, s)), ShellBorder);
		}

		// Gold frame for the whole reading surface.
		private static void PaintPageFrame(Rect r, float s)
		{
			if (Event.current.type != EventType.Repaint || r.width <= 0f || r.height <= 0f) return;
			FrameLines(r, Mathf.Max(1f, 2f * s), ShellBorder);
			FrameLines(new Rect(r.x + 5f * s, r.y + 5f * s, r.width - 10f * s, r.height - 10f * s), Mathf.Max(1f, s), ShellGold);
		}

		/// <summary>
		/// Draws all four edges with thickness t inside r, so the lines stay within the rect.
		/// </summary>
		private static void FrameLines(Rect r, float t, Color c)
		{
			JournalContextImpl.DrawRect(new Rect(r.x, r.y, r.width, t), c);
			JournalContextImpl.DrawRect(new Rect(r.x, r.yMax - t, r.width, t), c);
			JournalContextImpl.DrawRect(new Rect(r.x, r.y, t, r.height), c);
			JournalContextImpl.DrawRect(new Rect(r.xMax - t, r.y, t, r.height), c);
		}


		/// <summary>
		/// The left side shows the page icon, the small shell title and the larger active page
		/// title. The right side reserves min(380*s, 36% of the width) for identity text, which
		/// gives up 36*s plus an 8*s gap only when the identity icon actually drew; the opening
		/// date and place line sits 20*s below the name.
		/// </summary>
		private void DrawShellHeader(Rect top, float s)
		{
			if (Event.current.type != EventType.Repaint) return;
			float iconSize = 30f * s;
			JournalIcons.Draw(_activePageIconId, new Rect(top.x, top.y + (top.height - iconSize) * 0.5f, iconSize, iconSize));
			float titleX = top.x + iconSize + 10f * s;
			float identityWidth = Mathf.Min(380f * s, top.width * 0.36f);
			float titleWidth = Mathf.Max(0f, top.xMax - identityWidth - titleX);
			GUI.Label(new Rect(titleX, top.y + 1f * s, titleWidth, 18f * s), _shellTitle, GetStyle(12, FontStyle.Bold, TextAnchor.MiddleLeft, ShellSoft, s));
			GUI.Label(new Rect(titleX, top.y + 17f * s, titleWidth, 29f * s), _activePageTitle, GetStyle(22, FontStyle.Bold, TextAnchor.MiddleLeft, ShellText, s));

			float identityIcon = 0f;
			if (!string.IsNullOrEmpty(_identityIconId))
			{
				float size = 36f * s;
				Rect iconArea = new Rect(top.xMax - size, top.y + (top.height - size) * 0.5f, size, size);
				if (JournalIcons.TryDraw(_identityIconId, iconArea)) identityIcon = size + 8f * s;
			}
			Rect identity = new Rect(top.xMax - identityWidth, top.y + 3f * s, Mathf.Max(0f, identityWidth - identityIcon), 20f * s);
			// The rank is appended after the name with a localized label only when it is
			// non-empty.
			string identityText = string.IsNullOrEmpty(_identityRankText)
				? _playerNameText
				: _playerNameText + "  ·  " + Tr.Get("journal_rank_label") + " " + _identityRankText;
			GUI.Label(identity, identityText, GetStyle(14, FontStyle.Bold, TextAnchor.MiddleRight, ShellText, s));
			identity.y += 20f * s;
			GUI.Label(identity, _headerLabel, GetStyle(12, FontStyle.Normal, TextAnchor.MiddleRight, ShellSoft, s));
		}

		/// <summary>
		/// The controls hint takes the left side; the page number takes min(280*s, 35% of the
		/// width) on the right and is skipped when empty, as it is for unnumbered pages.
		/// </summary>
		private void DrawShellFooter(Rect footer, float s)
		{
			if (Event.current.type != EventType.Repaint) return;
			float numberWidth = Mathf.Min(280f * s, footer.width * 0.35f);
			GUI.Label(new Rect(footer.x, footer.y, Mathf.Max(0f, footer.width - numberWidth), footer.height),
				_controlsText, GetStyle(12, FontStyle.Normal, TextAnchor.MiddleLeft, ShellSoft, s));
			if (!string.IsNullOrEmpty(_pageNumberLabel))
				GUI.Label(new Rect(footer.xMax - numberWidth, footer.y, numberWidth, footer.height),
					_pageNumberLabel, GetStyle(12, FontStyle.Italic, TextAnchor.MiddleRight, ShellSoft, s));
		}

		private const float BookWidth = 1340f;
		private const float BookHeight = 840f;
		/// <summary>
		/// Passed to GUI.depth while the book draws; in IMGUI, lower depth values draw above higher
		/// ones.
		/// </summary>
		private const int BookDepth = -50;

		/// <summary>
		/// Held while the book is open; Close disposes it and clears the reference.
		/// </summary>
		private IFocusToken _focusToken;
		private IJournalIdentityProvider _identityProvider;
		private string _layoutPageId;
		private IJournalPageProvider _layoutProvider;
		private float _pageContentHeight;
		private float _openTime;
		private bool _measureOpeningPaint;
		private long _openingStarted;
		/// <summary>
		/// The player and language seen at the last Open, used to decide whether page snapshots
		/// must be invalidated.
		/// </summary>
		private Player _snapshotPlayer;
		private string _snapshotLanguage;
		private static GUIStyle _bookLabelStyle;

		/// <summary>
		/// Packs is the page shown on the first open; Close does not reset this id, so reopening
		/// without a target returns to the last page.
		/// </summary>
		private string _activePageId = PacksPageId;
		private readonly JournalContextImpl _context = new JournalContextImpl();
		private readonly JournalPacksPage _packsPage = new JournalPacksPage();
		private readonly JournalChroniclePage _chroniclePage = new JournalChroniclePage();
		private readonly JournalScroll _pageScroll = new JournalScroll();
		/// <summary>
		/// Static, so recorded failures are shared by every window instance; keyed by page id with
		/// ordinal comparison.
		/// </summary>
		private static readonly Dictionary<string, IJournalPageProvider> FailedPageProviders =
			new Dictionary<string, IJournalPageProvider>(StringComparer.Ordinal);
		private static readonly GUIContent IndexTitleContent = new GUIContent();
		private string _pageNumberLabel = string.Empty;
		private long _layoutPlayerId = -1L;
		private float _layoutWidth = -1f;
		private float _layoutScale = -1f;
		private string _openingDateLabel = string.Empty;
		private string _openingPlaceLabel = string.Empty;
		private string _headerLabel = string.Empty;
		private readonly GUIContent _chapterMeasure = new GUIContent();
		private static readonly Color ShellWood = new Color(0.231f, 0.165f, 0.11f);
		private static readonly Color ShellBorder = new Color(0.451f, 0.322f, 0.18f);
		private static readonly Color ShellGold = new Color(0.784f, 0.596f, 0.243f);
		private static readonly Color ShellPaper = new Color(0.925f, 0.863f, 0.706f);
		private static readonly Color ShellRail = new Color(0.188f, 0.133f, 0.09f);
		private static readonly Color ShellText = new Color(0.941f, 0.875f, 0.706f);
		private static readonly Color ShellSoft = new Color(0.804f, 0.71f, 0.541f);
		private static readonly Color ShellSelected = new Color(0.353f, 0.255f, 0.157f);
		private string _shellTitle = string.Empty;
		private string _controlsText = string.Empty;
		private string _playerNameText = string.Empty;
		private string _activePageTitle = string.Empty;
		private string _activePageIconId = ChroniclePageId;
		private string _chronicleTitle = string.Empty, _packsTitle = string.Empty;
		private string _identityRankText = string.Empty;
		private string _identityIconId = string.Empty;

		// The active chapter stays inside the rail's viewport.
		private string _chapterRevealPageId;
		/// <summary>
		/// Horizontal scroll of the chapter rail in content pixels; _chapterSnapshot is compared by
		/// reference against the list the registry returns.
		/// </summary>
		private float _chapterOffset;
		private IReadOnlyList<JournalPageDescriptor> _chapterSnapshot;
		private float _chapterViewportWidth, _chapterContentWidth;
	}
}
