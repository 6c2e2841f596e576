/*
 * Draws the tactics mode's interface on its own screen-space overlay canvas and sends every click,
 * drag and hover back to an ITacticsActions. Create builds the canvas once. Each Render throws
 * away the previous view and rebuilds the menu, the free-mode setup or the encounter panels from a
 * HudModel. Update only hides the HUD under the game's native menus, ticks the vault countdown and
 * fades the notice. Layout is in reference units: Render turns the screen size into W and H
 * through ReferenceScale, and Box places rects by their bottom-left corner, so y counts upward.
 * Page, filter and toggle buttons change a field and call Render(last).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TabsTeamfightTactics.Next;

/// <summary>
/// The mode's own view on an overlay canvas of its own. Render rebuilds every panel from the model, so
/// nothing the controller dropped can linger; only the notice, the hover tip and the player's view choices
/// (free-mode toggles, pages, sale filter) outlive a render.
/// </summary>
public sealed class TacticsHud : MonoBehaviour
{
    /// <summary>
    /// OffColor is both the face of every disabled button and the background of dimmed cards, so
    /// changing it changes both.
    /// </summary>
    static readonly Color PanelColor = new Color(.05f, .06f, .08f, .9f), CardColor = new Color(.12f, .13f, .16f, .97f),
        ButtonColor = new Color(.2f, .33f, .5f), OffColor = new Color(.24f, .24f, .26f, .85f), Gold = new Color(1f, .82f, .3f),
        Soft = new Color(.78f, .8f, .84f), OnColor = new Color(.2f, .55f, .3f);
    /// <summary>
    /// Every click, drag and choice goes here. Create sets it once, and GearCard reaches it through
    /// its Hud field.
    /// </summary>
    ITacticsActions actions;
    /// <summary>
    /// root holds everything else and is resized on each Render. view is the current render's
    /// subtree, which the next Render destroys. tip and ghost exist only while hovering or
    /// dragging. noticeBox lives as long as the HUD.
    /// </summary>
    RectTransform root, view, tip, ghost, noticeBox;
    TMP_Text notice, vaultTimer;
    CanvasGroup noticeFade;
    /// <summary>
    /// The deadlines use the unscaled clock, so the notice and the vault countdown keep running
    /// when game time is slowed or paused. W and H are the canvas size in reference units; they
    /// stay 1920 by 1080 until the first Render recomputes them.
    /// </summary>
    float noticeUntil, vaultEnds, W = 1920f, H = 1080f;
    /// <summary>
    /// Render compares this by reference to tell a new model from a redraw of the same one.
    /// </summary>
    HudModel last;
    readonly FreeModeOptions free = new FreeModeOptions();
    /// <summary>
    /// Page indexes are clamped only when drawn, so they may point past a shrunken list until the
    /// next draw. vaultShown holds the whole seconds last written to the vault timer.
    /// </summary>
    int gearPage, salePage, vaultShown;
    /// <summary>
    /// Null shows every sale card; otherwise it holds a faction id.
    /// </summary>
    string saleFilter;

    /// <summary>
    /// What the scaler below makes of the screen: matching width and height half each is the geometric
    /// mean of both ratios. Worked out here so it holds before the scaler's first update.
    /// </summary>
    public float ReferenceScale => (float)Math.Sqrt(Screen.width / 1920.0 * Screen.height / 1080.0);

    /// <summary>
    /// Builds the canvas, scaler, raycaster, root rect and hidden notice once. Render relies on
    /// root and noticeBox, so it cannot run before this returns.
    /// </summary>
    public static TacticsHud Create(ITacticsActions actions)
    {
        var go = new GameObject("TacticsHud");
        // Keeps the HUD object, and the actions it calls, alive across scene loads.
        DontDestroyOnLoad(go);
        var canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Above the placement UI it sits beside; the game's own menus are honoured by hiding instead.
        canvas.sortingOrder = 500;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // An equal match of width and height is what ReferenceScale assumes. Changing this without
        // changing that formula would misplace tips, drag ghosts and the status text that is
        // placed from screen positions.
        scaler.referenceResolution = new Vector2(1920f, 1080f); scaler.matchWidthOrHeight = .5f;
        go.AddComponent<GraphicRaycaster>();
        var hud = go.AddComponent<TacticsHud>();
        hud.actions = actions;
        hud.root = Box(go.transform, "Root", 0, 0, 1920f, 1080f);
        hud.noticeBox = Box(hud.root, "Notice", 0, 0, 1000f, 56f, PanelColor);
        // Neither the notice image nor its group catches the pointer, so clicks pass through to
        // the panels under it while it shows.
        hud.noticeBox.GetComponent<Image>().raycastTarget = false;
        hud.noticeFade = hud.noticeBox.gameObject.AddComponent<CanvasGroup>();
        hud.noticeFade.blocksRaycasts = false;
        hud.notice = Label(hud.noticeBox, "", 12, 0, 976f, 56f, 26, TextAlignmentOptions.Center, Gold);
        // Stays hidden until Notify shows it. Update hides it again when its time runs out.
        hud.noticeBox.gameObject.SetActive(false);
        return hud;
    }

    /// <summary>
    /// Also called with last by this HUD's own page, filter and toggle buttons, which redraw
    /// without a new model.
    /// </summary>
    public void Render(HudModel model)
    {
        // A redraw for a view choice (page, filter, toggle) reuses the last model; only a new one restarts the vault clock.
        if (model != last) { last = model; if (model != null) vaultEnds = Time.unscaledTime + model.VaultSeconds; }
        // A tip belongs to an element that is about to be destroyed, so it goes first.
        HideTip();
        // Hidden first: Destroy waits for the end of the frame, and finders must not meet the old panels meanwhile.
        if (view != null) { view.gameObject.SetActive(false); Destroy(view.gameObject); }
        // Cleared so Update never writes to the destroyed label. Shop sets it again only when it
        // draws a vault.
        vaultTimer = null;
        // Example: at 2560 by 1440 the scale is about 1.333, so the canvas stays 1920 by 1080. At
        // 2560 by 1080 the scale is about 1.155, giving about 2217 by 935.
        float scale = ReferenceScale; W = Screen.width / scale; H = Screen.height / scale;
        root.sizeDelta = new Vector2(W, H);
        view = Box(root, "View", 0, 0, W, H);
        // Moved back on top so a showing notice stays above the new view.
        noticeBox.SetAsLastSibling();
        if (model == null) return;
        // Only one screen is drawn, chosen in this order. A model with none of the three flags
        // leaves the view empty.
        if (model.Visible) Encounter(model);
        else if (model.FreeSetup) FreeSetup(model);
        else if (model.Menu) ModePanel(model);
    }

    public void Notify(string text)
    {
        notice.text = UiText.Text(text);
        // Placed from the current W and H: a 1000-wide box centred horizontally, 68 percent of the
        // way up.
        noticeBox.anchoredPosition = new Vector2(W / 2 - 500f, H * .68f);
        // Each call resets the deadline and the alpha, so a second notice restarts both the 3.5
        // seconds and the fade.
        noticeUntil = Time.unscaledTime + 3.5f; noticeFade.alpha = 1f;
        noticeBox.gameObject.SetActive(true); noticeBox.SetAsLastSibling();
    }

    void Update()
    {
        // The game's pause and settings menus sit below this overlay, so the whole HUD steps aside while one is open.
        bool show = !GameBridge.NativeMenuOpen;
        // SetActive runs only on a change. This component sits above root, so Update keeps running
        // while root is hidden and can bring it back when the menu closes.
        if (root.gameObject.activeSelf != show) root.gameObject.SetActive(show);
        // Rewritten only when the whole second moves, not every frame through the translator.
        if (vaultTimer != null && VaultLeft() != vaultShown) vaultTimer.text = VaultText();
        if (noticeBox.gameObject.activeSelf)
        {
            // Full strength until the last second, then a fade out.
            float left = noticeUntil - Time.unscaledTime;
            // Example: with 0.4 seconds left the alpha is 0.4; anything over one second clamps to
            // 1.
            if (left <= 0f) noticeBox.gameObject.SetActive(false); else noticeFade.alpha = Mathf.Clamp01(left);
        }
    }

    // ------------------------------------------------------------------ menus
    void ModePanel(HudModel m)
    {
        // The panel grows by one 60-unit button row when a run can be continued.
        float h = m.HasRun ? 380f : 320f;
        var p = Panel(view, W / 2 - 210f, H / 2 - h / 2, 420f, h);
        Label(p, "自走棋模式", 20, h - 58, 380, 44, 30, TextAlignmentOptions.Center, Gold);
        // Each button steps 60 units down. The extra panel height keeps the close button at y 80
        // in both layouts: 320 gives 200, 140, 80, and 380 gives 260, 200, 140, 80.
        float y = h - 120;
        Btn(p, "新游戏", 40, y, 340, 48, actions.NewGame); y -= 60;
        if (m.HasRun) { Btn(p, m.ContinueLabel, 40, y, 340, 48, actions.ContinueGame); y -= 60; }
        Btn(p, "自由模式", 40, y, 340, 48, actions.OpenFreeMode); y -= 60;
        Btn(p, "关闭", 40, y, 340, 48, actions.CloseMode, true, OffColor);
        // The status wraps across the strip below the close button.
        Label(p, m.Status, 16, 8, 388, 40, 15, TextAlignmentOptions.Center, Gold, true);
    }

    void FreeSetup(HudModel m)
    {
        // The toggles edit the free field directly, so the choices survive redraws and reopening
        // this screen for as long as the HUD lives.
        var p = Panel(view, W / 2 - 240f, H / 2 - 260f, 480f, 520f);
        Label(p, "自由模式", 20, 462, 440, 44, 30, TextAlignmentOptions.Center, Gold);
        // Each toggle flips its flag and redraws from the last model, so its label and colour
        // update without restarting the vault clock.
        void Toggle(string name, bool on, Action flip, float x, float y, float w) =>
            Btn(p, name + (on ? "：开" : "：关"), x, y, w, 44, () => { flip(); Render(last); }, true, on ? OnColor : OffColor);
        Toggle("无限金币", free.InfiniteGold, () => free.InfiniteGold = !free.InfiniteGold, 30, 400, 420);
        Toggle("全部单位", free.AllUnits, () => free.AllUnits = !free.AllUnits, 30, 348, 420);
        Toggle("无限人口", free.UnlimitedPlacement, () => free.UnlimitedPlacement = !free.UnlimitedPlacement, 30, 296, 420);
        Toggle("全部装备", free.AllEquipment, () => free.AllEquipment = !free.AllEquipment, 30, 244, 420);
        Label(p, "全部单位的星级", 30, 206, 420, 30, 18, TextAlignmentOptions.Left, Soft);
        // Four star buttons, 100 units wide at a 107-unit pitch, fill about the same 420-unit
        // width as the toggles above.
        for (int star = 1; star <= 4; star++)
        {
            // Bit star-1 of StarMask selects that star, as FreeModeOptions.SelectedStars reads it.
            int bit = 1 << (star - 1);
            // XOR flips just this star's bit: a mask of 0b0101 (stars 1 and 3) becomes 0b0111 when
            // star 2 is pressed.
            Toggle(star + "星", (free.StarMask & bit) != 0, () => free.StarMask ^= bit, 30 + (star - 1) * 107, 156, 100);
        }
        // Passes the same options object the toggles edit, not a snapshot taken here.
        Btn(p, "开始", 30, 76, 420, 50, () => actions.StartFreeMode(free));
        Btn(p, "返回", 30, 20, 420, 44, actions.CloseFreeMode, true, OffColor);
        Label(p, m.Status, 16, 128, 448, 24, 14, TextAlignmentOptions.Center, Gold);
    }

    // -------------------------------------------------------------- encounter
    void Encounter(HudModel m)
    {
        // Bridge positions are screen pixels or null. Ref turns them into reference units or falls
        // back to a layout guess, so the panels still place when the game's widgets are not found.
        float shopH = m.Vault ? UiPalette.VaultShopHeight : UiPalette.NormalShopHeight;
        // The roster is lifted by the shop's height, so its default top leaves room for one row of cards.
        float rosterTop = Ref(GameBridge.RosterTopScreenY, shopH + 160f);
        float unitTop = Ref(GameBridge.UnitRowTopScreenY, rosterTop);
        float objective = Ref(GameBridge.ObjectiveBottomScreenY, H - 110f);
        // Top bar: header and economy text, plus the button that closes the mode.
        var top = Panel(view, W / 2 - 390f, H - 84f, 780f, 76f);
        Label(top, m.Header, 14, 38, 600, 32, 24);
        Label(top, m.Economy, 14, 8, 600, 28, 17, TextAlignmentOptions.Left, Soft);
        Btn(top, "返回主菜单", 630, 20, 136, 38, actions.CloseMode, true, OffColor);
        if (!string.IsNullOrEmpty(m.Status))
        {
            // Beside the game's start button when it is found with room to its right, otherwise centred over the roster.
            Vector2? start = GameBridge.StartButtonRightScreen;
            // Without a start button sx is W. The width test below then fails, so start.Value is
            // never read.
            float sx = start.HasValue ? start.Value.x / ReferenceScale + 16f : W;
            // Needs 400 units of room. The label then widens up to 640 units, leaving a 10-unit
            // margin at the right.
            if (sx + 400f <= W) Label(view, m.Status, sx, start.Value.y / ReferenceScale - 18f, Math.Min(640f, W - sx - 10f), 36, 20, TextAlignmentOptions.Left, Gold);
            else Label(view, m.Status, W / 2 - 450f, rosterTop + 6f, 900, 32, 20, TextAlignmentOptions.Center, Gold);
        }
        // The column starts below the game's money and menu corner; the sales view may cover the faction row, not the cards.
        Column(m, rosterTop + 10f, H - 200f);
        // The bench reaches from just above the roster up to just below the game's objective text.
        if (m.Gear.Count > 0) Bench(m, rosterTop + 10f, objective - 10f);
        if (!m.InBattle) Shop(m, shopH);
        if (m.Selling) Sales(m, unitTop + 10f, H - 100f);
        if (m.Choices.Count > 0) Choices(m);
        // The model cannot tell a settled round from a battle in progress (both are Fighting), so the run says which.
        RunData run = (actions as GameController)?.Run;
        // When actions is not a GameController, run is null and no result panel shows.
        if (m.Fighting && run != null && run.Settled) Result(m, run);
    }

    /// <summary>
    /// Stacks the augment panel and then the trait panel downward from top. The trait rows shrink
    /// first, and then the tail is dropped, to stay above bottom.
    /// </summary>
    void Column(HudModel m, float bottom, float top)
    {
        const float w = 250f;
        float y = top;
        if (m.Augments.Count > 0)
        {
            // A 32-unit header plus a 56-unit row per augment: three augments make a 200-unit
            // panel.
            float h = 32f + m.Augments.Count * 56f;
            var p = Panel(view, 10, y - h, w, h); y -= h + 8f;
            Label(p, "海克斯强化", 10, h - 30, w - 20, 26, 18, TextAlignmentOptions.Left, Gold);
            for (int i = 0; i < m.Augments.Count; i++)
            {
                SlotView a = m.Augments[i];
                var row = Box(p, "Augment", 4, h - 32f - (i + 1) * 56f, w - 8, 54, new Color(a.Color.r, a.Color.g, a.Color.b, .15f));
                Label(row, a.Name, 6, 30, w - 20, 22, 16, TextAlignmentOptions.Left, a.Color);
                Label(row, a.Description, 6, 2, w - 20, 28, 12, TextAlignmentOptions.TopLeft, Soft, true);
                Tip(row, a.Name, a.Description, null, a.Color);
            }
        }
        if (m.Traits.Count == 0) return;
        // Example: with 400 units free, 12 traits get 33-unit rows and all show. 20 traits clamp
        // to 30-unit rows, 13 show, and the header reads +7.
        float avail = y - bottom - 32f;
        float rowH = Mathf.Clamp(avail / m.Traits.Count, 30f, 46f);
        // At least one row is always drawn, even if it runs past bottom.
        int shown = Mathf.Clamp((int)(avail / rowH), 1, m.Traits.Count);
        float th = 32f + shown * rowH;
        var t = Panel(view, 10, y - th, w, th);
        Label(t, "羁绊" + (shown < m.Traits.Count ? "  +" + (m.Traits.Count - shown) : ""), 10, th - 30, w - 20, 26, 18, TextAlignmentOptions.Left, Gold);
        for (int i = 0; i < shown; i++) TraitRow(t, m.Traits[i], 4, th - 32f - (i + 1) * rowH, w - 8, rowH - 2);
    }

    /// <summary>
    /// The upper half holds the name and the count against the activation count; the lower half
    /// holds the subtitle. A maxed trait gets a gold outline.
    /// </summary>
    void TraitRow(Transform p, SlotView t, float x, float y, float w, float h)
    {
        var r = Box(p, "Trait", x, y, w, h, new Color(t.FactionColor.r, t.FactionColor.g, t.FactionColor.b, .28f));
        if (t.Maxed) Border(r, Gold);
        Box(r, "Stripe", 0, 0, 4, h, t.FactionColor).GetComponent<Image>().raycastTarget = false;
        // Inactive traits come grey; their icon dims with them.
        Icon(r, t.Icon, 8, (h - 26) / 2, 26, 26, (t.Color.r + t.Color.g + t.Color.b) / 3f);
        Label(r, t.Name + (t.Maxed ? " · 已满" : ""), 40, h / 2, w - 110, h / 2 - 1, 15, TextAlignmentOptions.Left, t.Color);
        Label(r, t.Count + " / " + t.ActivationCount, w - 72, h / 2, 66, h / 2 - 1, 15, TextAlignmentOptions.Right, t.Color);
        Label(r, t.Subtitle, 40, 1, w - 46, h / 2 - 1, 12, TextAlignmentOptions.Left, Soft);
        Tip(r, t.Name, t.Description, t.Members, t.FactionColor);
    }

    /// <summary>
    /// The left column holds round, health bar, level, population, gold and odds. The right column
    /// holds four action buttons, and the middle holds the offer cards.
    /// </summary>
    void Shop(HudModel m, float h)
    {
        var p = Panel(view, 0, 0, W, h);
        Label(p, m.RoundText, 14, h - 36, 290, 28, 20);
        var bar = Box(p, "Health", 14, h - 62, 290, 22, new Color(.25f, .08f, .08f));
        // Max(1, …) avoids a zero divisor, and Clamp01 keeps out-of-range values inside the bar:
        // 60 of 100 fills 174 of 290 units.
        Box(bar, "Fill", 0, 0, 290f * Mathf.Clamp01(m.Health / (float)Mathf.Max(1, m.MaxHealth)), 22, new Color(.8f, .22f, .2f));
        Label(bar, "生命 " + m.Health + " / " + m.MaxHealth, 0, 0, 290, 22, 14, TextAlignmentOptions.Center);
        Label(p, m.LevelInfo, 14, h - 94, 290, 26, 18);
        Label(p, m.PopulationInfo, 14, h - 122, 290, 26, 18);
        Icon(p, m.CoinIcon, 14, h - 156, 28, 28);
        // The word for gold is spelled out only when there is no coin icon.
        Label(p, (m.CoinIcon == null ? "金币 " : "") + m.GoldText, 48, h - 156, 250, 28, 24, TextAlignmentOptions.Left, Gold);
        Label(p, m.Odds, 14, 10, 296, h - 172, 15, TextAlignmentOptions.TopLeft, null, true);
        // Four equal slots with three 8-unit gaps fill the panel from 10 units below its top to 10
        // above its bottom, since 4 * bh + 24 = h - 20.
        float bx = W - 240f, bh = (h - 44f) / 4f;
        float Slot(int i) => h - 10f - (i + 1) * bh - i * 8f;
        if (m.Vault)
        {
            Btn(p, "领取宝库", bx, Slot(0), 226, bh, actions.ClaimVault, true, OnColor);
            Btn(p, "重抽宝库 · 1金币", bx, Slot(1), 226, bh, actions.Refresh);
        }
        else
        {
            Btn(p, m.FreeRolls > 0 ? "免费刷新 ×" + m.FreeRolls : "刷新 · 2金币", bx, Slot(0), 226, bh, actions.Refresh);
            Btn(p, m.Locked ? "解锁商店" : "锁定商店", bx, Slot(1), 226, bh, actions.ToggleLock, true, m.Locked ? new Color(.6f, .45f, .1f) : (Color?)null);
            Btn(p, m.Selling ? "收起出售" : "出售单位", bx, Slot(3), 226, bh, m.Selling ? actions.CloseSales : actions.OpenSales);
        }
        // Experience sits in slot 2 in both modes, so the vault leaves slot 3 empty.
        Btn(p, "购买经验 · " + m.XpCost + (m.XpUsesHealth ? "生命" : "金币"), bx, Slot(2), 226, bh, actions.BuyExperience, m.CanBuyXp);
        float ox = 320f, ow = W - 570f, cardTop = h - 10f;
        if (m.Vault) { vaultTimer = Label(p, VaultText(), ox, h - 38, ow, 30, 22, TextAlignmentOptions.Center, Gold); cardTop = h - 42f; }
        // Example at W 1920: ow is 1350. Five or fewer offers are sized as if five, (1350 - 40) /
        // 5 = 262, capped at 230. For five cards x0 = 320 + (1350 - 1200 + 10) / 2 = 400, which
        // centres the row.
        int n = Math.Max(5, m.Offers.Count);
        float cw = Math.Min(230f, (ow - (n - 1) * 10f) / n), x0 = ox + (ow - m.Offers.Count * (cw + 10f) + 10f) / 2;
        for (int i = 0; i < m.Offers.Count; i++)
        {
            SlotView o = m.Offers[i];
            var card = SlotCard(p, o, x0 + i * (cw + 10f), 10, cw, cardTop - 10f, o.Description, o.Subtitle);
            // Vault rewards are claimed all at once; shop slots buy by their index, which bought slots keep.
            if (m.Vault) continue;
            // A fresh local on each pass: the for variable is shared, so capturing i would make
            // every card buy index Count.
            int index = i;
            var b = card.gameObject.AddComponent<Button>();
            // Disabled or bought slots keep their card but stop taking clicks.
            b.interactable = o.Enabled && !o.Purchased;
            b.onClick.AddListener(() => actions.Buy(index));
        }
    }

    /// <summary>
    /// Pages the gear list into a panel whose height comes from EquipmentLayout for the space
    /// available, which is taken as at least 200 units.
    /// </summary>
    void Bench(HudModel m, float bottom, float top)
    {
        const float w = 240f;
        float avail = Math.Max(200f, top - bottom), gap = EquipmentLayout.Gap, ch = EquipmentLayout.CardHeight(avail);
        // pages is a ceiling division: 7 items with a capacity of 3 give 3 pages.
        int cap = EquipmentLayout.Capacity(avail), pages = (m.Gear.Count + cap - 1) / cap;
        // Clamped on every draw because combining or equipping can shrink the list under the
        // current page.
        gearPage = Mathf.Clamp(gearPage, 0, pages - 1);
        float h = EquipmentLayout.Header + EquipmentLayout.Footer + cap * ch + (cap - 1) * gap;
        var p = Panel(view, W - w - 10f, top - h, w, h);
        Label(p, "装备 · " + m.Gear.Count, 10, h - EquipmentLayout.Header + 4, w - 20, 26, 18, TextAlignmentOptions.Left, Gold);
        // k counts slots on this page from the top; i indexes the whole list.
        for (int k = 0, i = gearPage * cap; k < cap && i < m.Gear.Count; k++, i++)
            GearView(p, m.Gear[i], 8, h - EquipmentLayout.Header - (k + 1) * ch - k * gap, w - 16, ch);
        if (pages > 1)
        {
            // The arrows change gearPage and redraw from the last model. Each is disabled at its
            // end of the range.
            Btn(p, "◀", 8, 3, 44, 24, () => { gearPage--; Render(last); }, gearPage > 0);
            Label(p, (gearPage + 1) + " / " + pages, 56, 3, w - 112, 24, 14, TextAlignmentOptions.Center);
            Btn(p, "▶", w - 52, 3, 44, 24, () => { gearPage++; Render(last); }, gearPage < pages - 1);
        }
        else Label(p, "拖到单位上装备，拖到散件上合成", 8, 3, w - 16, 24, 12, TextAlignmentOptions.Center, Soft);
    }

    /// <summary>
    /// A square frame of s = h - 12 units sits on the left; the name, the wrapped subtitle and the
    /// recipe share the rest.
    /// </summary>
    void GearView(Transform p, SlotView g, float x, float y, float w, float h)
    {
        var c = Box(p, "Gear", x, y, w, h, CardColor);
        Border(c, g.Color);
        float s = h - 12f;
        Frame(c, g, 6, 6, s);
        Label(c, g.Name, s + 12, h - 26, w - s - 18, 22, 16, TextAlignmentOptions.Left, g.Color);
        Label(c, g.Subtitle, s + 12, 28, w - s - 18, h - 56, 12, TextAlignmentOptions.TopLeft, Soft, true);
        Recipe(c, g, s + 12, 4);
        // The drag handler carries the gear id as its token. DropGear gets it, plus the other
        // card's token when the drop lands on one.
        var drag = c.gameObject.AddComponent<GearCard>();
        drag.Hud = this; drag.Token = g.Id; drag.Icon = g.Icon;
        Tip(c, g.Name, g.Description, null, g.Color);
    }

    /// <summary>
    /// Sits between the side columns, 270 units from each edge and at least 260 tall, with a
    /// faction filter row and a paged card grid below the title.
    /// </summary>
    void Sales(HudModel m, float bottom, float top)
    {
        float w = W - 540f, h = Math.Max(260f, top - bottom);
        var p = Panel(view, 270f, bottom, w, h);
        Label(p, "出售单位 · 右键出售，左键点已装备的单位卸装", 14, h - 38, w - 170, 30, 18, TextAlignmentOptions.Left, Gold);
        Btn(p, "关闭出售", w - 146, h - 42, 134, 34, actions.CloseSales, true, OffColor);
        // A filter whose faction has left the list falls back to showing all cards.
        if (saleFilter != null && !m.SaleFactions.Any(f => f.Id == saleFilter)) saleFilter = null;
        // The buttons share the row with "all": at W 1920 with six factions, 1360 / 7 - 6 gives
        // about 188, capped at 130.
        float fw = Math.Min(130f, (w - 20f) / (m.SaleFactions.Count + 1) - 6f);
        Btn(p, "全部", 12, h - 84, fw, 34, () => { saleFilter = null; salePage = 0; Render(last); }, true, saleFilter == null ? ButtonColor : OffColor);
        for (int i = 0; i < m.SaleFactions.Count; i++)
        {
            SlotView f = m.SaleFactions[i];
            // The selected faction shows at full colour, the others at half brightness.
            var b = Btn(p, f.Name, 12 + (i + 1) * (fw + 6f), h - 84, fw, 34, () => { saleFilter = f.Id; salePage = 0; Render(last); },
                true, f.Id == saleFilter ? f.FactionColor : new Color(f.FactionColor.r * .5f, f.FactionColor.g * .5f, f.FactionColor.b * .5f, .9f));
            Icon(b.transform, f.Icon, 3, 5, 24, 24);
            Tip((RectTransform)b.transform, f.Name, f.Description, f.Members, f.FactionColor);
        }
        // A card passes when its category or any of its badges matches the filter id.
        var cards = m.SaleCards.Where(c => saleFilter == null || c.Category == saleFilter || c.FactionBadges.Any(b => b.Id == saleFilter)).ToList();
        const float cw = 150f, ch = 170f;
        // Example: w 1380 and h 600 give 1364 / 158 = 8 columns and 468 / 178 = 2 rows, so 16
        // cards per page. Each count is at least one.
        int cols = Math.Max(1, (int)((w - 16f) / (cw + 8f))), rows = Math.Max(1, (int)((h - 132f) / (ch + 8f))), per = cols * rows;
        int pages = Math.Max(1, (cards.Count + per - 1) / per);
        salePage = Mathf.Clamp(salePage, 0, pages - 1);
        for (int k = 0, i = salePage * per; k < per && i < cards.Count; k++, i++)
        {
            SlotView c = cards[i];
            // Cards fill each row left to right, with rows going downward from 92 units below the
            // panel top.
            var card = SlotCard(p, c, 12 + k % cols * (cw + 8f), h - 92f - (k / cols + 1) * (ch + 8f), cw, ch,
                c.Subtitle + "\n" + c.Description, "售价 " + c.Price + "金币");
            // Right button sells any card; a plain click on an equipped card ("instance:" + card token) takes its gear off.
            card.gameObject.AddComponent<CardClick>().Pressed = button =>
            {
                // Disabled cards ignore every button.
                if (!c.Enabled) return;
                // Substring(9) drops the nine-character prefix before Unequip.
                if (button == PointerEventData.InputButton.Right) actions.Sell(c.Id);
                else if (button == PointerEventData.InputButton.Left && c.Id.StartsWith("instance:")) actions.Unequip(c.Id.Substring(9));
            };
        }
        if (pages > 1)
        {
            Btn(p, "◀", 12, 6, 50, 28, () => { salePage--; Render(last); }, salePage > 0);
            Label(p, (salePage + 1) + " / " + pages, 66, 6, 100, 28, 15, TextAlignmentOptions.Center);
            Btn(p, "▶", 170, 6, 50, 28, () => { salePage++; Render(last); }, salePage < pages - 1);
        }
    }

    /// <summary>
    /// The panel width follows the choice count, so three cards make 3 * 242 + 28 = 754 units. The
    /// panel sits 60 units above centre.
    /// </summary>
    void Choices(HudModel m)
    {
        const float cw = 230f, ch = 270f;
        int n = m.Choices.Count;
        float w = n * (cw + 12f) + 28f, h = ch + 166f;
        var p = Panel(view, (W - w) / 2, (H - h) / 2 + 60f, w, h);
        Label(p, m.ChoiceTitle, 14, h - 50, w - 28, 40, 28, TextAlignmentOptions.Center, Gold);
        for (int i = 0; i < n; i++)
        {
            ChoiceView c = m.Choices[i];
            float x = 20f + i * (cw + 12f);
            // The choice is copied into a SlotView so the shared card face can draw it.
            var face = new SlotView { Id = c.Id, Name = c.Name, Icon = c.Icon, Color = c.Color, UnitCard = c.UnitCard, Stars = c.Stars,
                FactionName = c.FactionName, FactionIcon = c.FactionIcon, FactionColor = c.FactionColor, FactionBadges = c.FactionBadges };
            SlotCard(p, face, x, 110, cw, ch, c.Description,
                c.UnitCard ? null : TierName(c.Tier) + (c.Rerolled ? " · 已重随" : ""));
            // Per-pass copies for the closures: picking goes by id, rerolling by position.
            string id = c.Id; int index = i;
            Btn(p, "选择", x, 60, cw, 44, () => actions.Choose(id), true, OnColor);
            if (!c.UnitCard) Btn(p, "重随 · 剩余 " + c.RerollsRemaining, x, 12, cw, 40, () => actions.RerollChoice(index), c.CanReroll);
        }
    }

    /// <summary>
    /// Rounds up and never goes below zero: 2.3 seconds left reads 3, and the timer stops at 0.
    /// </summary>
    int VaultLeft() => Mathf.CeilToInt(Mathf.Max(0f, vaultEnds - Time.unscaledTime));
    /// <summary>
    /// Records the number shown, which Update compares against so it redraws only when the whole
    /// second changes.
    /// </summary>
    string VaultText() => UiText.Text("宝库 · 剩余 " + (vaultShown = VaultLeft()) + " 秒");

    /// <summary>
    /// An unknown tier falls through and prints as its raw id.
    /// </summary>
    static string TierName(string tier) => tier == "prismatic" ? "棱彩强化" : tier == "gold" ? "黄金强化" : tier == "silver" ? "白银强化" : tier;

    /// <summary>
    /// Drawn last in Encounter, so it lies above the other encounter panels.
    /// </summary>
    void Result(HudModel m, RunData run)
    {
        var p = Panel(view, W / 2 - 270f, H / 2 - 60f, 540f, 210f);
        // A run that has ended takes precedence over the round result.
        Label(p, run.Dead ? "生命耗尽 · 本局结束" : run.LastWon ? "胜利" : "失败", 20, 146, 500, 50, 36,
            TextAlignmentOptions.Center, run.LastWon ? Gold : new Color(1f, .4f, .4f));
        Label(p, m.Header, 20, 106, 500, 32, 20, TextAlignmentOptions.Center);
        Label(p, m.Economy, 20, 76, 500, 28, 15, TextAlignmentOptions.Center, Soft);
        Btn(p, "继续", 170, 16, 200, 50, actions.ContinueFromResult, true, OnColor);
    }

    // ------------------------------------------------------------------ cards
    /// <summary>A card face: name and stars, icon (in a gear frame for items), recipe, faction or badges, body, bottom line.</summary>
    RectTransform SlotCard(Transform parent, SlotView o, float x, float y, float w, float h, string body, string bottom)
    {
        // A disabled or purchased card greys its face, name and icon.
        bool dim = !o.Enabled || o.Purchased;
        var c = Box(parent, "Card", x, y, w, h, dim ? OffColor : CardColor);
        Border(c, o.Color);
        string stars = o.UnitCard && o.Stars > 0 ? new string('★', o.Stars) : "";
        // The name loses 14 units of width per star so the name and stars never overlap.
        Label(c, o.Name, 6, h - 28, w - 12 - stars.Length * 14, 24, 17, TextAlignmentOptions.Left, dim ? Color.gray : o.Color);
        if (stars.Length > 0) Label(c, stars, w - 6 - stars.Length * 14, h - 28, stars.Length * 14, 24, 14, TextAlignmentOptions.Right, Gold);
        // The icon height is 34 percent of the card, kept between 28 and 100 units: 270-tall
        // choice cards get about 92, 170-tall sale cards about 58. cy then moves down 24 units for
        // each recipe or faction row.
        float ih = Mathf.Clamp(h * .34f, 28f, 100f), cy = h - 30f - ih;
        if (o.ItemCard) Frame(c, o, (w - ih) / 2, cy, ih);
        else Icon(c, o.Icon, 6, cy, w - 12, ih, dim ? .4f : 1f);
        // The recipe row is 88 units wide, so w / 2 - 44 centres it.
        if (o.RecipeA != null || o.RecipeB != null) { cy -= 24f; Recipe(c, o, w / 2 - 44f, cy); }
        if (o.FactionBadges.Count > 0)
        {
            cy -= 24f;
            // Badges split the width evenly, each leaving a 2-unit gap.
            float bw = (w - 8f) / o.FactionBadges.Count;
            for (int i = 0; i < o.FactionBadges.Count; i++)
            {
                FactionBadgeView f = o.FactionBadges[i];
                var b = Box(c, "Badge", 4 + i * bw, cy, bw - 2, 22, new Color(f.Color.r, f.Color.g, f.Color.b, .75f));
                Icon(b, f.Icon, 2, 2, 18, 18);
                // When the badge has no icon, the name moves into the icon's space.
                Label(b, f.Name, f.Icon != null ? 22 : 3, 0, bw - (f.Icon != null ? 26 : 6), 22, 12);
                Tip(b, f.Name, f.Description, f.Members, f.Color);
            }
        }
        else if (!string.IsNullOrEmpty(o.FactionName))
        {
            cy -= 24f;
            var b = Box(c, "Faction", 4, cy, w - 8, 22, new Color(o.FactionColor.r, o.FactionColor.g, o.FactionColor.b, .75f));
            Icon(b, o.FactionIcon, 2, 2, 18, 18);
            Label(b, o.FactionName, 24, 0, w - 34, 22, 12);
        }
        // The body runs from above the bottom line, or from near the edge when there is none. It
        // is dropped when 12 units or less remain.
        float low = string.IsNullOrEmpty(bottom) ? 4f : 28f;
        if (!string.IsNullOrEmpty(body) && cy - low > 12f) Label(c, body, 6, low, w - 12, cy - low - 2f, 13, TextAlignmentOptions.TopLeft, Soft, true);
        if (!string.IsNullOrEmpty(bottom)) Label(c, bottom, 6, 4, w - 12, 22, 15, TextAlignmentOptions.Center, Gold);
        return c;
    }

    /// <summary>The item icon inside its slot frame: radiant, component or completed art.</summary>
    static void Frame(Transform c, SlotView g, float x, float y, float s)
    {
        // The frame art depends on the radiant and component flags; the icon sits inset 12 percent
        // on each side.
        var slot = Box(c, "Slot", x, y, s, s, new Color(.2f, .2f, .24f));
        UiAssets.Background(slot.GetComponent<Image>(), UiAssets.EquipmentFrame(g.Radiant, g.GearComponent));
        Icon(slot, g.Icon, s * .12f, s * .12f, s * .76f, s * .76f);
    }

    static void Recipe(Transform c, SlotView g, float x, float y)
    {
        // Icon, plus, icon, equals, result across 88 units. Icon draws nothing for a missing
        // sprite.
        if (g.RecipeA == null && g.RecipeB == null) return;
        Icon(c, g.RecipeA, x, y, 20, 20); Label(c, "+", x + 20, y, 14, 20, 14, TextAlignmentOptions.Center);
        Icon(c, g.RecipeB, x + 34, y, 20, 20); Label(c, "=", x + 54, y, 14, 20, 14, TextAlignmentOptions.Center);
        Icon(c, g.ResultIcon, x + 68, y, 20, 20);
    }

    // ------------------------------------------------------------------- tips
    void Tip(RectTransform target, string title, string text, List<TraitMemberView> members, Color color)
    {
        // The tip is built on hover, not here; the closure holds its content until then.
        target.gameObject.AddComponent<TipHover>().Show = () => ShowTip(target, title, text, members, color);
    }

    /// <summary>
    /// Keeps one tip at a time. It measures the wrapped body at the fixed width, sizes the panel,
    /// lays out the title, body and optional member grid, then places the tip beside near.
    /// </summary>
    void ShowTip(RectTransform near, string title, string text, List<TraitMemberView> members, Color color)
    {
        HideTip();
        const float w = 340f;
        int count = members?.Count ?? 0;
        TraitMemberGrid grid = TraitMembers.Layout(count, w - 20f);
        tip = Box(root, "Tip", 0, 0, w, 40, PanelColor);
        tip.GetComponent<Image>().raycastTarget = false;
        Border(tip, color);
        var body = Label(tip, text, 10, 0, w - 20, 10, 14, TextAlignmentOptions.TopLeft, Soft, true);
        // Auto-sizing is off so the measured preferred height matches the size actually drawn.
        body.enableAutoSizing = false;
        float bodyH = string.IsNullOrEmpty(text) ? 0f : body.GetPreferredValues(body.text, w - 20f, 0f).y + 4f;
        // Example: a 60-unit body and no members give 46 + 60 = 106. The title takes the top 36,
        // the body ends 96 below the top, and any grid starts 8 units below the body.
        float h = 46f + bodyH + (grid.Rows > 0 ? 8f + grid.Height : 0f), gridTop = h - 36f - bodyH - 8f;
        tip.sizeDelta = new Vector2(w, h);
        var br = (RectTransform)body.transform;
        br.anchoredPosition = new Vector2(10f, h - 36f - bodyH); br.sizeDelta = new Vector2(w - 20f, bodyH);
        Label(tip, title, 10, h - 34, w - 20, 28, 18, TextAlignmentOptions.Left, color);
        for (int i = 0; i < count; i++)
        {
            // Lit members are on the board now; the rest are dimmed but still named.
            TraitMemberView mv = members[i];
            // The grid's centres are measured downward from gridTop, so y subtracts them.
            var cell = Box(tip, "Member", 10f + grid.CenterX(i) - grid.Cell / 2, gridTop - grid.CenterY(i) - grid.Cell / 2, grid.Cell, grid.Cell,
                new Color(mv.Color.r, mv.Color.g, mv.Color.b, mv.Active ? .9f : .25f));
            cell.GetComponent<Image>().raycastTarget = false;
            Icon(cell, mv.Icon, 2, 2, grid.Cell - 4, grid.Cell - 4, mv.Active ? 1f : .4f);
            Label(cell, mv.Name, 0, 0, grid.Cell, 12, 9, TextAlignmentOptions.Center, mv.Active ? Color.white : Color.gray);
        }
        // Beside the hovered element, on whichever side has room, kept on screen.
        var corners = new Vector3[4];
        near.GetWorldCorners(corners);
        // On an overlay canvas world corners are screen pixels, so dividing by the scale gives
        // reference units. Corners 0, 1 and 2 are bottom-left, top-left and top-right.
        float scale = ReferenceScale, left = corners[0].x / scale, right = corners[2].x / scale;
        // The tip goes to the right of the element when 340 units fit there, otherwise to its
        // left.
        float x = right + 8f + w <= W ? right + 8f : left - 8f - w;
        // The tip's top lines up with the element's top, clamped inside a 4-unit margin. x is only
        // kept off the left edge.
        tip.anchoredPosition = new Vector2(Mathf.Max(4f, x), Mathf.Clamp(corners[1].y / scale - h, 4f, Mathf.Max(4f, H - h - 4f)));
    }

    /// <summary>
    /// Hidden before Destroy for the same end-of-frame reason as the view.
    /// </summary>
    void HideTip() { if (tip != null) { tip.gameObject.SetActive(false); Destroy(tip.gameObject); tip = null; } }

    // ------------------------------------------------------------- handlers
    public sealed class TipHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal Action Show;
        public void OnPointerEnter(PointerEventData e) { Show?.Invoke(); }
        /// <summary>
        /// Leaving any element with a tip hides whichever tip is open.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { GetComponentInParent<TacticsHud>()?.HideTip(); }
    }

    /// <summary>
    /// A bare click handler rather than a Button, so right clicks reach Pressed as well.
    /// </summary>
    public sealed class CardClick : MonoBehaviour, IPointerClickHandler
    {
        internal Action<PointerEventData.InputButton> Pressed;
        public void OnPointerClick(PointerEventData e) { Pressed?.Invoke(e.button); }
    }

    /// <summary>A bench card that drags: onto another bench card it combines, onto the field it equips the unit there.</summary>
    public sealed class GearCard : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// GearView sets these right after AddComponent; Token is the gear id.
        /// </summary>
        internal TacticsHud Hud; internal string Token; internal Sprite Icon;
        public void OnBeginDrag(PointerEventData e)
        {
            // Clears any ghost left by an earlier drag. The new ghost goes on root, outside the
            // view that Render destroys.
            Hud.DropGhost();
            Hud.ghost = Box(Hud.root, "Dragging", 0, 0, 64, 64);
            var image = Hud.ghost.gameObject.AddComponent<Image>();
            // raycastTarget is off so the ghost never becomes the object under the pointer at the
            // drop.
            image.sprite = Icon; image.preserveAspect = true; image.raycastTarget = false; image.color = new Color(1f, 1f, 1f, .8f);
            OnDrag(e);
        }
        public void OnDrag(PointerEventData e)
        {
            // Converts screen pixels to reference units and shifts by half the 64-unit size, so
            // the ghost centres on the pointer.
            if (Hud.ghost != null) Hud.ghost.anchoredPosition = e.position / Hud.ReferenceScale - new Vector2(32f, 32f);
        }
        public void OnEndDrag(PointerEventData e)
        {
            Hud.DropGhost();
            // The object under the drop may be any part of a card, so the card is found by walking up.
            GameObject under = e.pointerEnter;
            GearCard target = under == null ? null : under.GetComponentInParent<GearCard>();
            // Dropping a card on itself does nothing.
            if (target == this) return;
            // For two bench cards, the dragged token and the target's token both go to DropGear.
            if (target != null) Hud.actions.DropGear(Token, target.Token, e.position);
            // Other panels of this HUD are no field; anything else (nothing, or the game's own view) is.
            else if (under == null || under.GetComponentInParent<TacticsHud>() != Hud) Hud.actions.DropGear(Token, null, e.position);
        }
    }

    void DropGhost() { if (ghost != null) { Destroy(ghost.gameObject); ghost = null; } }

    // ---------------------------------------------------------------- makers
    float Ref(float? screen, float fallback) => screen.HasValue ? screen.Value / ReferenceScale : fallback;

    /// <summary>A rect placed by its bottom-left corner in the parent's units, with a plain face when a colour is given.</summary>
    static RectTransform Box(Transform parent, string name, float x, float y, float w, float h, Color? color = null)
    {
        // Anchors and pivot at the parent's bottom-left make anchoredPosition the bottom-left
        // corner and sizeDelta the size, whatever the parent's size. Every layout number here
        // relies on that.
        var go = new GameObject(name);
        var r = go.AddComponent<RectTransform>();
        // false keeps the local values instead of preserving the world position.
        r.SetParent(parent, false);
        r.anchorMin = r.anchorMax = r.pivot = Vector2.zero;
        r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(w, h);
        if (color.HasValue) go.AddComponent<Image>().color = color.Value;
        return r;
    }

    static RectTransform Panel(Transform parent, float x, float y, float w, float h)
    {
        var p = Box(parent, "Panel", x, y, w, h, PanelColor);
        Border(p, new Color(1f, 1f, 1f, .12f));
        return p;
    }

    static void Border(RectTransform r, Color color)
    {
        var o = r.gameObject.AddComponent<Outline>();
        // The outline is drawn offset 2 units right and 2 down.
        o.effectColor = color; o.effectDistance = new Vector2(2f, -2f);
    }

    /// <summary>Every shown text passes the translator; the model's strings are Chinese.</summary>
    static TMP_Text Label(Transform parent, string text, float x, float y, float w, float h, float size,
        TextAlignmentOptions align = TextAlignmentOptions.Left, Color? color = null, bool wrap = false)
    {
        // Text fits by shrinking to 60 percent of its size and then cutting off with an ellipsis.
        // It never takes pointer events, so buttons and cards beneath stay clickable.
        var t = Box(parent, "Text", x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = UiText.Text(text); t.richText = true; t.raycastTarget = false;
        t.fontSize = size; t.enableAutoSizing = true; t.fontSizeMax = size; t.fontSizeMin = size * .6f;
        t.alignment = align; t.color = color ?? Color.white;
        t.enableWordWrapping = wrap; t.overflowMode = TextOverflowModes.Ellipsis;
        return t;
    }

    static Image Icon(Transform parent, Sprite sprite, float x, float y, float w, float h, float alpha = 1f)
    {
        // Returns null for a missing sprite, so callers can pass optional icons without checks.
        if (sprite == null) return null;
        var i = Box(parent, "Icon", x, y, w, h).gameObject.AddComponent<Image>();
        i.sprite = sprite; i.preserveAspect = true; i.raycastTarget = false; i.color = new Color(1f, 1f, 1f, alpha);
        return i;
    }

    static Button Btn(Transform parent, string text, float x, float y, float w, float h, UnityAction click, bool enabled = true, Color? color = null)
    {
        // Disabled buttons always use OffColor and grey text, whatever colour was asked for.
        var r = Box(parent, "Button", x, y, w, h, enabled ? color ?? ButtonColor : OffColor);
        var b = r.gameObject.AddComponent<Button>();
        b.interactable = enabled;
        b.onClick.AddListener(click);
        // The label size is 45 percent of the button height, at most 20.
        Label(r, text, 4, 0, w - 8, h, Math.Min(20f, h * .45f), TextAlignmentOptions.Center, enabled ? Color.white : Color.gray);
        return b;
    }
}
