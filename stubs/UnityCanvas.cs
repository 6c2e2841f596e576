// Stand-in for the host (Unity): plain replacement so the plug-in runs; not the real API.
// RectTransform layout and canvases.
using System;

namespace UnityEngine;

public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

/// <summary>
/// Placed from the parent rect, anchors, pivot, sizeDelta and anchoredPosition. A root screen-space canvas covers the
/// screen, so its world units are pixels.
/// </summary>
public sealed class RectTransform : Transform
{
    float m_Z;
    public Vector2 anchorMin { get; set; } = new(.5f, .5f);
    public Vector2 anchorMax { get; set; } = new(.5f, .5f);
    public Vector2 pivot { get; set; } = new(.5f, .5f);
    public Vector2 sizeDelta { get; set; } = new(100, 100);
    public Vector2 anchoredPosition { get; set; }

    Canvas ScreenCanvas { get { var c = go.GetComponent<Canvas>(); return c != null && c.renderMode != RenderMode.WorldSpace && c.isRootCanvas ? c : null; } }
    static Vector2 ScreenSize => new(Screen.width, Screen.height);
    public Rect rect
    {
        get
        {
            var c = ScreenCanvas;
            var size = c != null ? ScreenSize / c.scaleFactor : m_Parent is RectTransform p ? Vector2.Scale(p.rect.size, anchorMax - anchorMin) + sizeDelta : sizeDelta;
            return new Rect(-Vector2.Scale(pivot, size), size);
        }
    }
    // Where anchoredPosition is measured from: the pivot's share of the span between the anchors in the parent rect.
    Vector2 AnchorReference()
    {
        if (!(m_Parent is RectTransform p)) return Vector2.zero;
        var r = p.rect; var lo = r.min + Vector2.Scale(r.size, anchorMin); var hi = r.min + Vector2.Scale(r.size, anchorMax);
        return lo + Vector2.Scale(hi - lo, pivot);
    }
    public override Vector3 localPosition
    {
        get
        {
            if (ScreenCanvas != null) { Vector3 at = Vector2.Scale(ScreenSize, pivot); return m_Parent == null ? at : m_Parent.InverseTransformPoint(at); }
            var a = AnchorReference() + anchoredPosition; return new Vector3(a.x, a.y, m_Z);
        }
        set { if (ScreenCanvas == null) { anchoredPosition = (Vector2)value - AnchorReference(); m_Z = value.z; } }
    }
    public override Vector3 localScale
    {
        get
        {
            var c = ScreenCanvas; if (c == null) return base.localScale;
            var s = c.scaleFactor; var ps = m_Parent == null ? Vector3.one : m_Parent.lossyScale; return new Vector3(s / ps.x, s / ps.y, s / ps.z);
        }
        set => base.localScale = value;
    }
    // Bottom-left, top-left, top-right, bottom-right.
    public void GetWorldCorners(Vector3[] corners)
    {
        var r = rect;
        corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
        corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
    }
}

public static class RectTransformUtility
{
    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? worldPoint : cam.WorldToScreenPoint(worldPoint);
}

[RequireComponent(typeof(RectTransform))]
public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
    public Camera worldCamera { get; set; }
    public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
    // A root canvas takes its scale from an enabled CanvasScaler beside it; otherwise one pixel is one unit.
    public float scaleFactor { get { var s = isRootCanvas ? GetComponent<UI.CanvasScaler>() : null; return s != null && s.enabled ? s.Scale() : 1; } }
}

public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1;
    public bool blocksRaycasts { get; set; } = true;
}

public sealed class CanvasRenderer : Component
{
    // Nothing here fades a canvas renderer, so it stays opaque.
    public float GetAlpha() => 1;
}
