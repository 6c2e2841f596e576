using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TabsTeamfightTactics.Next
{
    /// <summary>Marks a native roster card as one star tier of an owned unit.</summary>
    public sealed class StarRosterTag : MonoBehaviour
    {
        public string UnitId;
        public int Stars;
        public TMP_Text StarLabel, CountLabel;
    }

    /// <summary>
    /// The game's own roster row, split by star tier: each owned unit shows one card per tier that
    /// has cards, so the player picks which tier the next placement uses.
    /// </summary>
    public static class NativeStarRoster
    {
        private static readonly List<GameObject> Copies = new List<GameObject>();
        private static readonly List<StarRosterTag> Tags = new List<StarRosterTag>();

        /// <summary>After the game drew a faction's cards: one card per owned tier, laid out in a row.</summary>
        internal static void Expand(PlacementUI ui, GameController c)
        {
            DropCopies();
            foreach (var button in ui.GetComponentsInChildren<UnitButton>(false))
            {
                var bp = button.unitBlueprint; if (bp == null || bp.Entity == null) continue;
                string id = GameDatabase.Id(bp.Entity.GUID);
                var tiers = c.Run.Roster.Where(s => s.UnitId == id && s.Count > 0).Select(s => s.Stars).Distinct().OrderBy(s => s).ToList();
                var native = button.GetComponent<Button>(); if (tiers.Count == 0 || native == null) continue;
                // The game's own click selects the blueprint; each tier card chooses its tier first.
                var select = native.onClick;
                var parent = button.transform.parent; int index = button.transform.GetSiblingIndex();
                for (int i = 0; i < tiers.Count; i++)
                {
                    var card = i == 0 ? button : Object.Instantiate(button.gameObject, parent).GetComponent<UnitButton>();
                    if (i > 0) { card.transform.SetSiblingIndex(index + i); Copies.Add(card.gameObject); }
                    var tag = card.GetComponent<StarRosterTag>() ?? card.gameObject.AddComponent<StarRosterTag>();
                    tag.UnitId = id; tag.Stars = tiers[i]; if (!Tags.Contains(tag)) Tags.Add(tag);
                    int stars = tiers[i]; var click = new Button.ButtonClickedEvent();
                    // Every tier card is redrawn, so only the newly selected one reads as selected.
                    click.AddListener(() => { c.Bridge.SelectTier(id, stars); select.Invoke();
                        foreach (var t in Tags.ToArray()) if (t != null) Update(t.GetComponent<UnitButton>()); });
                    card.GetComponent<Button>().onClick = click;
                    Update(card);
                }
                if (tiers.Count > 1) Relayout(parent);
            }
        }

        /// <summary>Writes the card's tier and the count of its cards not on the field.</summary>
        public static void Update(UnitButton button)
        {
            var tag = button == null ? null : button.GetComponent<StarRosterTag>(); var c = MainPlugin.Instance?.Controller;
            if (tag == null || c == null) return;
            if (tag.StarLabel == null) tag.StarLabel = Label(button.transform, "Tactics stars", new Vector2(0, 1), new Vector2(1, 1), TextAlignmentOptions.Top);
            if (tag.CountLabel == null) tag.CountLabel = Label(button.transform, "Tactics count", new Vector2(0, 0), new Vector2(1, 0), TextAlignmentOptions.BottomRight);
            int left = c.Bridge.Remaining(tag.UnitId, tag.Stars);
            tag.StarLabel.text = UiText.Text(tag.Stars + "星");
            // The selected tier, which the next placement uses, reads white.
            tag.StarLabel.color = c.Bridge.IsSelectedTier(tag.UnitId, tag.Stars) ? Color.white : UiPalette.Quality(tag.Stars * 2 - 1);
            tag.CountLabel.text = "×" + left;
            // A spent tier stays visible but reads as empty.
            tag.CountLabel.color = left > 0 ? Color.white : new Color(1f, .45f, .4f);
        }

        /// <summary>Gives the row back to the game: tier copies go, tags and labels come off the originals.</summary>
        public static void ClearAll()
        {
            DropCopies();
            foreach (var tag in Tags.Where(t => t != null))
            {
                if (tag.StarLabel != null) Object.Destroy(tag.StarLabel.gameObject);
                if (tag.CountLabel != null) Object.Destroy(tag.CountLabel.gameObject);
                Object.Destroy(tag);
            }
            Tags.Clear();
        }

        private static void DropCopies()
        {
            // Hidden now, since Destroy only lands at the end of the frame and the row is rebuilt at once.
            foreach (var copy in Copies.Where(x => x != null)) { copy.SetActive(false); Object.Destroy(copy); }
            Copies.Clear(); Tags.RemoveAll(t => t == null || !t.gameObject.activeInHierarchy);
        }

        // The game spaces its cards for its own count; the tier copies widen the row, centred as before.
        private static void Relayout(Transform row)
        {
            var cards = row.Cast<Transform>().Where(t => t.gameObject.activeSelf && t.GetComponent<UnitButton>() != null)
                .Select(t => (RectTransform)t).ToList();
            float step = cards[0].rect.width + 10f;
            for (int i = 0; i < cards.Count; i++)
                cards[i].anchoredPosition = new Vector2((i - (cards.Count - 1) / 2f) * step, cards[i].anchoredPosition.y);
        }

        private static TMP_Text Label(Transform card, string name, Vector2 min, Vector2 max, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            var rt = (RectTransform)go.transform; rt.SetParent(card, false);
            rt.anchorMin = min; rt.anchorMax = max; rt.pivot = new Vector2(.5f, min.y); rt.sizeDelta = new Vector2(-8f, 26f);
            rt.anchoredPosition = new Vector2(0f, min.y > 0 ? -4f : 4f);
            var text = go.GetComponent<TextMeshProUGUI>();
            text.fontSize = 20; text.alignment = align; text.raycastTarget = false;
            return text;
        }
    }

    /// <summary>Shows a roster card's unit and its traits while the pointer is over it.</summary>
    public sealed class NativeCardHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private static TextMeshProUGUI tip;
        private static NativeCardHover owner;
        private readonly Vector3[] corners = new Vector3[4];

        public static void Bind(UnitButton button)
        {
            if (button != null && button.GetComponent<NativeCardHover>() == null) button.gameObject.AddComponent<NativeCardHover>();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            var bp = GetComponent<UnitButton>()?.unitBlueprint;
            var unit = bp == null || bp.Entity == null ? null : GameDatabase.Find(GameDatabase.Id(bp.Entity.GUID));
            if (unit == null) return;
            var tag = GetComponent<StarRosterTag>();
            var text = Tip();
            text.text = "<b>" + unit.Name + "</b>" + (tag != null ? "  " + UiText.Text(tag.Stars + "星") : "") + "\n" +
                UiText.Text("羁绊：") + string.Join(" / ", unit.TraitKeys.Where(k => !string.IsNullOrEmpty(k)).Distinct().Select(GameDatabase.FactionName));
            var panel = (RectTransform)text.transform.parent;
            panel.sizeDelta = new Vector2(300f, text.GetPreferredValues(text.text, 280f, 0f).y + 16f);
            // Above the card's top edge, in screen pixels of the tip's overlay canvas.
            var rect = (RectTransform)transform; rect.GetWorldCorners(corners);
            var canvas = GetComponentInParent<Canvas>();
            var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera ?? Camera.main : null;
            var top = (RectTransformUtility.WorldToScreenPoint(cam, corners[1]) + RectTransformUtility.WorldToScreenPoint(cam, corners[2])) * .5f;
            panel.anchoredPosition = new Vector2(Mathf.Clamp(top.x, 150f, Screen.width - 150f), top.y + 8f);
            panel.gameObject.SetActive(true); owner = this;
        }

        public void OnPointerExit(PointerEventData eventData) { Hide(); }
        private void OnDisable() { Hide(); }

        private void Hide() { if (owner == this && tip != null) tip.transform.parent.gameObject.SetActive(false); if (owner == this) owner = null; }

        private static TextMeshProUGUI Tip()
        {
            if (tip != null) return tip;
            var root = new GameObject("Tactics card tip", typeof(RectTransform), typeof(Canvas));
            var canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 500;
            var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            var prt = (RectTransform)panel.transform; prt.SetParent(root.transform, false);
            prt.anchorMin = prt.anchorMax = Vector2.zero; prt.pivot = new Vector2(.5f, 0f);
            var back = panel.GetComponent<Image>(); back.color = new Color(.06f, .07f, .09f, .94f); back.raycastTarget = false;
            var go = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            var rt = (RectTransform)go.transform; rt.SetParent(prt, false);
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.sizeDelta = new Vector2(-20f, -16f);
            tip = go.GetComponent<TextMeshProUGUI>();
            tip.fontSize = 20; tip.richText = true; tip.enableWordWrapping = true; tip.raycastTarget = false; tip.alignment = TextAlignmentOptions.TopLeft;
            return tip;
        }
    }
}
