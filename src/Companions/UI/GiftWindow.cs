/*
 * Asks the local player to confirm handing one inventory item to one companion's backpack. Open
 * checks the request and may answer with a message instead of opening. If the check passes, it
 * stores the backpack, giver, item and stack count and takes a focus token. While open, Update
 * closes the window each frame once StillValid fails, and OnGUI draws it and handles Escape,
 * Cancel and Send. Close is the single teardown and disposes the token. Send checks again, copies
 * the fields, closes, then calls SendGift.
 */
using PRIRONOR.Companions.Backpack;
using PRIRONOR.Companions.Localization;
using PRIRONOR.Companions.Runtime;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Shared.UI;
using Paper = PRIRONOR.Shared.UI.ParchmentUi;
using Skin = PRIRONOR.Shared.UI.ParchmentPalette;
using UnityEngine;

namespace PRIRONOR.Companions.UI;

/// <summary>
/// Confirmation panel for one gift to one specific companion, so the commitment is explicit. Real
/// controls (not intercepted game keys), so the mouse is freed through the shared focus service and
/// released when the user commits or steps away.
/// </summary>
internal sealed class GiftWindow : MonoBehaviour, IModWindow
{
    /// <summary>
    /// Design size of the panel before Paper.Scale fits it to the screen.
    /// </summary>
    private const float MockWidth = 480f;
    private const float MockHeight = 200f;
    /// <summary>
    /// Maximum giver-to-backpack distance in world units. It is compared squared.
    /// </summary>
    private const float CloseDistance = 4f;

    /// <summary>
    /// Set in Awake. OnDestroy clears it only while it still points to this window, so destroying a
    /// second copy does not clear the live one.
    /// </summary>
    internal static GiftWindow Instance { get; private set; }

    private IFocusToken _focus;
    private CompanionBackpack _backpack;
    private Player _giver;
    private ItemDrop.ItemData _item;
    /// <summary>
    /// Stack count captured at open. Any later change makes StillValid fail, so splitting or
    /// merging the stack cancels the gift.
    /// </summary>
    private int _stack;
    private bool _open;
    private string _text;
    private string _title;

    private void Awake() => Instance = this;

    private void OnDisable() => Close(FocusCloseReason.PluginDisabled);

    private void OnDestroy()
    {
        Close(FocusCloseReason.PluginDisabled);
        if (Instance == this)
            Instance = null;
    }

    internal bool Open(CompanionNpc npc, Player giver, ItemDrop.ItemData item)
    {
        return npc != null && Open(npc.Backpack, giver, item);
    }

    /// <summary>
    /// false means nothing was handled: bad input, a giver that is not the local player, or no
    /// focus service. true means the request was consumed, even when it ended in a refusal message
    /// or a failed focus grab.
    /// </summary>
    internal bool Open(CompanionBackpack backpack, Player giver, ItemDrop.ItemData item)
    {
        if (backpack == null || backpack.Body == null || giver == null || giver != Player.m_localPlayer || item == null)
        {
            return false;
        }
        if (!MTFoundationPlugin.TryGetFocus(out var focus))
        {
            return false;
        }
        if (!backpack.CanReceiveFrom(giver))
        {
            giver.Message(MessageHud.MessageType.Center,
                Tr.Get("companion_not_yours", backpack.Body.GetHoverName()), 0, null);
            return true;
        }
        // A count of zero or less means the backpack refuses the item. A positive count is shown
        // in the confirmation text.
        var accepts = backpack.Accepts(item);
        if (accepts <= 0)
        {
            giver.Message(MessageHud.MessageType.Center, Tr.Get("npc_gift_refused"), 0, null);
            return true;
        }
        // Ends any previous session first, so its focus token is disposed before the fields are
        // overwritten.
        Close(FocusCloseReason.UserDismissed);
        _backpack = backpack;
        _giver = giver;
        _item = item;
        _stack = item.m_stack;
        _title = Tr.Get("gift_title");
        _text = Tr.Get("gift_confirm", Tr.Localize(item.m_shared.m_name), accepts, backpack.Body.GetHoverName());
        _focus = focus.Acquire(this);
        // With no active token the fields are cleared and _open stays false. The caller still gets
        // true.
        if (_focus == null || !_focus.IsActive)
        {
            Close(FocusCloseReason.PluginDisabled);
            return true;
        }
        _open = true;
        return true;
    }

    /// <summary>
    /// Every condition must hold: a living giver who may still give to this backpack, and the same
    /// item, still in the inventory at the captured stack size. The distance test is squared: 4
    /// squared is 16, so a giver 3 m away (9) passes and one 5 m away (25) closes the window.
    /// </summary>
    private bool StillValid()
    {
        if (_giver == null || _giver.IsDead() || _backpack == null || !_backpack.CanReceiveFrom(_giver)
            || _item == null || _item.m_stack != _stack || !_giver.GetInventory().ContainsItem(_item))
        {
            return false;
        }
        return (_giver.transform.position - _backpack.transform.position).sqrMagnitude <= CloseDistance * CloseDistance;
    }

    /// <summary>
    /// Can be called repeatedly. The token is disposed only when present and then nulled, so it is
    /// never disposed twice. _title, _text and _stack are left as they are but are not read while
    /// _open is false.
    /// </summary>
    public void Close(FocusCloseReason reason)
    {
        _open = false;
        _backpack = null;
        _giver = null;
        _item = null;
        _focus?.Dispose();
        _focus = null;
    }

    private void Update()
    {
        if (_open && !StillValid())
        {
            Close(FocusCloseReason.UserDismissed);
        }
    }

    private void OnGUI()
    {
        if (!_open)
        {
            return;
        }
        var e = Event.current;
        // Escape is consumed with Use so other OnGUI handlers do not react to the same key.
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
        {
            Close(FocusCloseReason.Escape);
            e.Use();
            return;
        }
        // The depth is restored in finally, so the early return after Cancel cannot leave it
        // changed. A depth of -100 draws this window in front of GUI with a higher depth.
        var old_depth = GUI.depth;
        try
        {
            GUI.depth = -100;
            // Px at scale 1 gives the design size, from which Scale derives the scale used for
            // everything below.
            var width = Paper.Px(MockWidth, 1f);
            var height = Paper.Px(MockHeight, 1f);
            var scale = Paper.Scale(width, height);
            var frame = Paper.Window(Paper.Centered(width, height, scale), scale);
            var body_y = frame.y + Paper.Header(frame, scale, null, _title, null);

            // A 52-unit footer is kept clear for the buttons. The sheet fills the space between
            // the header and the footer.
            var footer = Paper.Px(52f, scale);
            var body = Paper.Sheet(new(frame.x, body_y, frame.width, frame.yMax - footer - body_y), scale);
            var y = body.y;
            var icon_size = Paper.Px(48f, scale);
            if (_item != null)
            {
                CompanionWindowVisuals.Sprite(new(body.x, y, icon_size, icon_size), _item.GetIcon());
            }
            // The paragraph starts to the right of the 48-unit item icon plus 10 units, beside it
            // rather than under it.
            Paper.Paragraph(ref y, new(body.x + icon_size + Paper.Px(10f, scale), body.y, body.width - icon_size - Paper.Px(10f, scale), body.height), _text, TextStyle.Sheet, scale, 8f);

            var right = frame.xMax;
            var button_y = frame.yMax - footer + Paper.Px(8f, scale);
            if (CompanionWindowVisuals.Button(ref right, ref button_y, frame, CommonUiIcon.Back, Tr.Get("gift_cancel"), scale))
            {
                Close(FocusCloseReason.UserDismissed);
                return;
            }
            if (CompanionWindowVisuals.Button(ref right, ref button_y, frame, CommonUiIcon.Contract, Tr.Get("gift_send"), scale, true))
            {
                // Re-check at the moment of commitment: anything may have changed since opening.
                if (StillValid())
                {
                    // Locals are taken because Close nulls the fields before SendGift runs.
                    var backpack = _backpack;
                    var giver = _giver;
                    var item = _item;
                    Close(FocusCloseReason.UserDismissed);
                    backpack.SendGift(giver, item, out var err);
                    // A non-empty error from SendGift is shown to the giver as a centre message.
                    if (!string.IsNullOrEmpty(err))
                    {
                        giver.Message(MessageHud.MessageType.Center, err, 0, null);
                    }
                }
            }
        }
        finally
        {
            GUI.depth = old_depth;
        }
    }
}
