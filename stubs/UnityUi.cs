// Stand-in for the host (Unity): plain replacement so the plug-in runs; not the real API.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public sealed class CanvasScaler : UIBehaviour
{
    public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; } = new(800, 600);
    public float matchWidthOrHeight { get; set; }
    // Scaling with the screen blends the width and height ratios in log space; a constant pixel size keeps one.
    internal float Scale()
    {
        if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1;
        double w = Math.Log(Screen.width / referenceResolution.x, 2), h = Math.Log(Screen.height / referenceResolution.y, 2);
        return (float)Math.Pow(2, w + (h - w) * matchWidthOrHeight);
    }
}
/// <summary>
/// An empty class here, so nothing is raycast; Unity's GraphicRaycaster finds the graphics under a
/// pointer for the event system.
/// </summary>
public class GraphicRaycaster : UIBehaviour { }

[RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
public abstract class Graphic : UIBehaviour
{
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
    public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();
}
public abstract class MaskableGraphic : Graphic { }

public class Image : MaskableGraphic
{
    public enum Type { Simple }
    float m_FillAmount = 1;
    public Sprite sprite { get; set; }
    public Type type { get; set; }
    public bool preserveAspect { get; set; }
    public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
}

public class Selectable : UIBehaviour
{
    public bool interactable { get; set; } = true;
    /// <summary>
    /// Only the interactable flag decides here; in Unity an enclosing CanvasGroup that disallows
    /// interaction also makes this false.
    /// </summary>
    public bool IsInteractable() => interactable;
}
public class Button : Selectable, IPointerClickHandler
{
    public class ButtonClickedEvent : UnityEvent { }
    public ButtonClickedEvent onClick { get; set; } = new();
    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke();
    }
}

public class Shadow : UIBehaviour
{
    public Color effectColor { get; set; } = new(0, 0, 0, .5f);
    public Vector2 effectDistance { get; set; } = new(1, -1);
}
public class Outline : Shadow { }
