/*
 * Draws a star-tier outline around units that reach three or more stars. It does this by adding
 * two cloned outline materials, a mask and a fill, to each unit's mesh renderers. Apply and Clear
 * walk a unit together with its nested units and riders, and set a tier on each one's component.
 * Initialize runs on the first non-zero tier and collects the unit's own renderers, copying
 * readable meshes so they can be changed. Attach and Detach add and remove the materials,
 * following the component's enabled state. Unreadable meshes with several submeshes are drawn
 * through a command buffer that all outlines share.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Landfall.TABS;

namespace TabsTeamfightTactics.Next;

public sealed class StarOutline : MonoBehaviour
{
    private readonly List<Surface> surfaces = new();
    private Material mask;
    private Material fill;
    private int tier;
    /// <summary>
    /// initialized stays false after a failed load, so every later SetTier call retries loading the
    /// materials. attached keeps Attach and Detach from running twice.
    /// </summary>
    private bool initialized, attached;
    /// <summary>
    /// Static, so the warning about missing shaders is logged at most once per process, however
    /// many units fail.
    /// </summary>
    private static bool missingMaterialsWarning;

    /// <summary>
    /// Units below three stars are never given a component; an existing one is only switched off.
    /// For example, stars 5 gives tier 4, stars 3 gives tier 3, and stars 2 gives tier 0.
    /// </summary>
    public static void Apply(Unit root, int stars)
    {
        foreach (var unit in Family(root))
        {
            var outline = unit.GetComponent<StarOutline>();
            if (stars < 3)
            {
                if (outline != null) outline.SetTier(0);
                continue;
            }
            if (outline == null) outline = unit.gameObject.AddComponent<StarOutline>();
            outline.SetTier(stars >= 4 ? 4 : 3);
        }
    }

    public static void Clear(Unit root)
    {
        foreach (var unit in Family(root))
        {
            var outline = unit.GetComponent<StarOutline>();
            if (outline != null) outline.SetTier(0);
        }
    }

    /// <summary>
    /// This is a breadth-first walk, and the visited set makes each unit come out once even when it
    /// is reached through both children and riders. GetComponentsInChildren also returns the unit
    /// itself, which is why it is skipped, and passing true includes inactive children.
    /// </summary>
    private static IEnumerable<Unit> Family(Unit root)
    {
        var visited = new HashSet<Unit>();
        var pending = new Queue<Unit>();
        if (root != null) pending.Enqueue(root);
        while (pending.Count > 0)
        {
            var unit = pending.Dequeue();
            if (unit == null || !visited.Add(unit)) continue;
            yield return unit;
            foreach (var nested in unit.GetComponentsInChildren<Unit>(true))
                if (nested != unit) pending.Enqueue(nested);
            var holder = unit.GetComponent<RiderHolder>();
            if (holder != null && holder.riders != null)
                foreach (var rider in holder.riders)
                    if (rider != null)
                    {
                        var riderUnit = rider.GetComponent<Unit>();
                        if (riderUnit != null) pending.Enqueue(riderUnit);
                    }
        }
    }
    /// <summary>
    /// Tier 0 disables and detaches without touching the materials, so a later non-zero tier reuses
    /// them.
    /// </summary>
    private void SetTier(int value)
    {
        if (value == 0)
        {
            tier = 0; enabled = false; Detach(); return;
        }
        if (!initialized && !Initialize()) return;
        if (tier != value)
        {
            tier = value;
            // Tier 4 gets a red contour at width 1.5, and tier 3 gets an amber one at width 2.
            fill.SetColor("_OutlineColor", tier >= 4 ? new Color(.95f, .08f, .10f, 1) : new Color(1, .72f, .05f, 1));
            fill.SetFloat("_OutlineWidth", tier >= 4 ? 1.5f : 2f);
        }
        // Enabling the component may already trigger OnEnable and Attach; the attached flag makes
        // the second call here a no-op.
        enabled = true;
        if (gameObject.activeInHierarchy) Attach();
    }
    private bool Initialize()
    {
        var maskMaterial = Resources.Load<Material>("Materials/OutlineMask");
        var fillMaterial = Resources.Load<Material>("Materials/OutlineFill");
        // Both materials need a shader that the current platform supports, otherwise no outline is
        // drawn.
        if (maskMaterial == null || fillMaterial == null || maskMaterial.shader == null || fillMaterial.shader == null || !maskMaterial.shader.isSupported || !fillMaterial.shader.isSupported)
        {
            if (!missingMaterialsWarning)
            {
                missingMaterialsWarning = true;
                MainPlugin.Log.LogWarning("Star contour unavailable: native OutlineMask/OutlineFill shaders are missing or unsupported.");
            }
            return false;
        }
        // The shared assets are cloned so that per-unit colour and width changes don't leak to
        // other units.
        mask = new Material(maskMaterial) { name = "Tactics star outline mask" };
        fill = new Material(fillMaterial) { name = "Tactics star outline fill" };
        mask.SetFloat("_ZTest", 8); fill.SetFloat("_ZTest", 4); fill.SetFloat("_OutlineWidth", 1.5f);

        var root = GetComponent<Unit>();
        var renderers = GetComponentsInChildren<Renderer>(true);
        foreach (var renderer in renderers)
        {
            if (renderer is not (MeshRenderer or SkinnedMeshRenderer)) continue;
            // Renderers whose nearest Unit is a nested unit are left to that unit's own component.
            if (renderer.GetComponentInParent<Unit>() != root) continue;
            var surface = new Surface { Renderer = renderer, Skin = renderer as SkinnedMeshRenderer };
            surface.Filter = surface.Skin == null ? renderer.GetComponent<MeshFilter>() : null;
            surface.Original = surface.Skin != null ? surface.Skin.sharedMesh : surface.Filter != null ? surface.Filter.sharedMesh : null;
            if (surface.Original == null) continue;
            surface.SubmeshCount = surface.Original.subMeshCount;
            // Without a readable mesh no extra submesh can be added, so these surfaces are drawn
            // by GpuContours instead of gaining material slots.
            surface.GpuContour = !surface.Original.isReadable && surface.SubmeshCount > 1;
            if (surface.Original.isReadable)
            {
                surface.Owned = Instantiate(surface.Original);
                surface.Owned.name = surface.Original.name + " (Tactics star outline)";
                PrepareMesh(surface.Owned, surface.Skin != null, renderer.sharedMaterials.Length);
            }
            surfaces.Add(surface);
        }
        initialized = true;
        return true;
    }
    /// <summary>
    /// Skinned meshes get a zeroed channel-3 UV array. Static meshes get their normals averaged
    /// over vertices that share a position, so a cube corner with normals (1,0,0), (0,1,0) and
    /// (0,0,1) stores about (0.577, 0.577, 0.577) three times. If the renderer has at least as many
    /// materials as submeshes, a final submesh holding every triangle is appended, so the materials
    /// added later cover the whole mesh rather than one original submesh.
    /// </summary>
    private static void PrepareMesh(Mesh mesh, bool skinned, int materialCount)
    {
        if (!mesh.isReadable) return;
        if (skinned)
        {
            mesh.uv4 = new Vector2[mesh.vertexCount];
        }
        else
        {
            var vertices = mesh.vertices;
            var normals = mesh.normals;
            if (vertices.Length == normals.Length)
            {
                // Average the normal of every welded authored vertex.
                var sums = new Dictionary<Vector3, Vector3>();
                for (var i = 0; i < vertices.Length; i++)
                {
                    sums.TryGetValue(vertices[i], out var sum);
                    sums[vertices[i]] = sum + normals[i];
                }
                for (var i = 0; i < vertices.Length; i++) normals[i] = sums[vertices[i]].normalized;
                mesh.SetUVs(3, new List<Vector3>(normals));
            }
        }
        if (mesh.subMeshCount > 1 && mesh.subMeshCount <= materialCount)
        {
            var triangles = mesh.triangles;
            mesh.subMeshCount++;
            mesh.SetTriangles(triangles, mesh.subMeshCount - 1);
        }
    }
    /// <summary>
    /// OnEnable and OnDisable tie the outline to the component's enabled state and its object's
    /// activity.
    /// </summary>
    private void OnEnable() { if (tier >= 3 && initialized) Attach(); }
    private void OnDisable() { Detach(); }
    private void Attach()
    {
        // This requires a successful Initialize and a tier of at least 3.
        if (attached || !initialized || tier < 3) return;
        var anyGpuContours = false;
        foreach (var surface in surfaces)
        {
            if (surface.Renderer == null) continue;
            if (surface.GpuContour)
            {
                anyGpuContours = true;
                continue;
            }
            if (surface.Owned != null)
            {
                if (surface.Skin != null) surface.Skin.sharedMesh = surface.Owned;
                else if (surface.Filter != null) surface.Filter.sharedMesh = surface.Owned;
            }
            // The mask and fill are appended after the renderer's current materials, in that
            // order.
            var materials = new List<Material>(surface.Renderer.sharedMaterials) { mask, fill };
            surface.Renderer.sharedMaterials = materials.ToArray();
        }
        attached = true;
        // Registration happens once per outline, and only if it has at least one GPU-drawn
        // surface.
        if (anyGpuContours) GpuContours.Register(this);
    }
    private void Detach()
    {
        if (!attached) return;
        // Unregister ignores outlines that were never registered, so it is called unconditionally.
        GpuContours.Unregister(this);
        foreach (var surface in surfaces)
        {
            if (surface.Renderer == null || surface.GpuContour) continue;
            var materials = new List<Material>(surface.Renderer.sharedMaterials);
            // Only this component's own two material instances are removed, matched by reference;
            // any other added materials stay.
            materials.RemoveAll(material => material == mask || material == fill);
            surface.Renderer.sharedMaterials = materials.ToArray();
            if (surface.Owned != null)
            {
                // The original mesh is restored only if the owned copy is still assigned, so a
                // mesh swapped in elsewhere is not overwritten.
                if (surface.Skin != null && surface.Skin.sharedMesh == surface.Owned) surface.Skin.sharedMesh = surface.Original;
                else if (surface.Filter != null && surface.Filter.sharedMesh == surface.Owned) surface.Filter.sharedMesh = surface.Original;
            }
        }
        attached = false;
    }
    private void OnDestroy()
    {
        // Detach runs first so that renderers don't keep references to the meshes and materials
        // destroyed below.
        Detach();
        foreach (var surface in surfaces) if (surface.Owned != null) Destroy(surface.Owned);
        surfaces.Clear();
        if (mask != null) Destroy(mask);
        if (fill != null) Destroy(fill);
    }

    private sealed class Surface
    {
        public Renderer Renderer;
        public MeshFilter Filter;
        public SkinnedMeshRenderer Skin;
        public Mesh Original, Owned;
        public bool GpuContour;
        /// <summary>
        /// This is the submesh count of the original mesh, recorded before PrepareMesh may add one.
        /// </summary>
        public int SubmeshCount;
    }

    // Non-readable meshes with several submeshes cannot get extra material slots,
    // so their outline passes are drawn through a command buffer on the main camera.
    private static class GpuContours
    {
        /// <summary>
        /// All of this state is shared by every outline. The buffer exists only while at least one
        /// outline is registered.
        /// </summary>
        private static CommandBuffer buffer;
        private static Camera camera;
        private static bool dirty;
        private static readonly List<StarOutline> outlines = new();

        internal static void Register(StarOutline outline)
        {
            if (outlines.Contains(outline)) return;
            outlines.Add(outline);
            dirty = true;
            if (buffer != null) return;
            buffer = new CommandBuffer { name = "Tactics star contours (unreadable meshes)" };
            // The pre-cull hook is added only when the buffer is created, so it is subscribed
            // once.
            Camera.onPreCull += BeforeCameraCull;
        }
        internal static void Unregister(StarOutline outline)
        {
            if (!outlines.Remove(outline)) return;
            dirty = true;
            if (outlines.Count > 0) return;
            // When the last outline leaves, the hook, the camera attachment and the buffer are all
            // torn down.
            Camera.onPreCull -= BeforeCameraCull;
            if (camera != null && buffer != null) camera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, buffer);
            camera = null;
            buffer?.Release();
            buffer = null;
            dirty = false;
        }
        private static void BeforeCameraCull(Camera renderingCamera)
        {
            if (buffer == null) return;
            var mainCamera = Camera.main;
            // The buffer follows Camera.main, moving to a new main camera whenever it changes.
            if (camera != mainCamera)
            {
                if (camera != null) camera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, buffer);
                camera = mainCamera;
                if (camera != null) camera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, buffer);
            }
            // Commands are rebuilt only for the main camera and only after a register or
            // unregister; otherwise the recorded draws are replayed unchanged.
            if (renderingCamera != camera || !dirty) return;

            buffer.Clear();
            foreach (var outline in outlines)
            {
                if (outline == null || !outline.attached) continue;
                // For each outline, the mask is recorded before the fill.
                DrawSurfaces(outline, outline.mask);
                DrawSurfaces(outline, outline.fill);
            }
            dirty = false;
        }
        private static void DrawSurfaces(StarOutline outline, Material material)
        {
            foreach (var surface in outline.surfaces)
            {
                if (!surface.GpuContour || surface.Renderer == null) continue;
                // Every original submesh is drawn with the same contour material.
                for (var submesh = 0; submesh < surface.SubmeshCount; submesh++)
                    buffer.DrawRenderer(surface.Renderer, material, submesh, 0);
            }
        }
    }
}
