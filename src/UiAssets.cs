/*
 * Loads PNG images embedded in the assembly as cropped Unity sprites and caches each one by name.
 * It also supplies helpers that put those sprites on UI images and pick equipment frame names. Get
 * reads the manifest resource, decodes it, trims the transparent border and keeps the result for
 * later calls, and Background builds on Get. UiPalette maps unit cost and trait keys to fixed
 * display colors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace TabsTeamfightTactics.Next
{
    internal static class UiAssets
    {
        /// <summary>
        /// Holds loaded sprites and also failed names as null, so a missing or broken image is only
        /// attempted once.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        internal static Sprite Get(string name)
        {
            if (Sprites.TryGetValue(name, out Sprite cached)) return cached;
            try
            {
                // Resource names are the namespace-qualified Assets path plus the name and .png; a
                // null stream means no such image exists.
                using (Stream input = Assembly.GetExecutingAssembly()
                           .GetManifestResourceStream("TabsTeamfightTactics.Next.Assets." + name + ".png"))
                {
                    if (input == null) { Sprites[name] = null; return null; }
                    using (var bytes = new MemoryStream())
                    {
                        input.CopyTo(bytes);
                        // The 2x2 size is only a placeholder, since LoadImage resizes the texture
                        // to the decoded image; no mipmaps are created.
                        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        {
                            name = "Tactics art " + name,
                            wrapMode = TextureWrapMode.Clamp,
                            filterMode = FilterMode.Bilinear
                        };
                        // On decode failure the texture is destroyed so no unused object stays
                        // alive.
                        if (!ImageConversion.LoadImage(texture, bytes.ToArray(), false))
                        {
                            UnityEngine.Object.Destroy(texture);
                            Sprites[name] = null;
                            return null;
                        }
                        // Crop to the visible pixels to remove any transparent margin.
                        Color32[] pixels = texture.GetPixels32();
                        // Bounds start inverted so the first visible pixel sets all four; if none
                        // is found, right stays below left.
                        int left = texture.width, right = -1, bottom = texture.height, top = -1;
                        for (int y = 0; y < texture.height; y++)
                        {
                            for (int x = 0; x < texture.width; x++)
                            {
                                // Pixels with alpha 8 or less count as transparent. GetPixels32
                                // rows run from the bottom, so y is measured upward, as Rect
                                // expects.
                                if (pixels[y * texture.width + x].a > 8)
                                {
                                    left = Math.Min(left, x); right = Math.Max(right, x);
                                    bottom = Math.Min(bottom, y); top = Math.Max(top, y);
                                }
                            }
                        }
                        // A fully transparent image falls back to the whole texture instead of a
                        // zero-size rect.
                        Rect region = right >= left
                            ? new Rect(left, bottom, right - left + 1, top - bottom + 1)
                            : new Rect(0, 0, texture.width, texture.height);
                        // The pivot is centred, with 100 pixels per unit and a full-rect mesh.
                        var sprite = Sprite.Create(texture, region, new Vector2(.5f, .5f), 100f, 0u, SpriteMeshType.FullRect);
                        sprite.name = name;
                        // Both objects are kept across scene loads because the static cache
                        // outlives any scene.
                        UnityEngine.Object.DontDestroyOnLoad(texture);
                        UnityEngine.Object.DontDestroyOnLoad(sprite);
                        // Apply runs after the pixel scan and sprite creation; its second argument
                        // discards the CPU-side pixel copy, so the texture cannot be read
                        // afterwards.
                        texture.Apply(false, true);
                        Sprites[name] = sprite;
                        return sprite;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception caches the name as null and logs a warning instead of throwing to
                // the caller.
                Sprites[name] = null;
                MainPlugin.Log.LogWarning("UI asset " + name + ": " + ex.Message);
                return null;
            }
        }

        internal static bool Background(Image image, string name)
        {
            Sprite sprite = Get(name);
            // Returns false and leaves the image untouched when either the image or the sprite is
            // missing.
            if (image == null || sprite == null) return false;
            image.sprite = sprite;
            image.type = Image.Type.Simple;
            // White shows the sprite untinted, and turning preserveAspect off stretches it to the
            // image rect.
            image.color = Color.white;
            image.preserveAspect = false;
            return true;
        }

        internal static string EquipmentFrame(bool radiant, bool component)
        {
            // Radiant takes precedence over component; otherwise component slots and other slots
            // use different frames.
            if (radiant) return "gear_radiant_ui_equipment_slot_frame";
            return component ? "ui_equipment_slot_frame" : "ui_equipment_slot_frame2";
        }
    }

    public static class UiPalette
    {
        public const float NormalShopHeight = 270f;
        public const float VaultShopHeight = 310f;

        public static Color Quality(int cost)
        {
            // Checks run from the highest cost down, so cost 7 stops at the orange branch for 6
            // and above; 999 and above is white.
            if (cost >= 999) return Color.white;
            if (cost >= 20) return new Color(.89f, .17f, .39f);
            if (cost >= 10) return new Color(1f, .3f, .3f);
            if (cost >= 6) return new Color(1f, .61f, .26f);
            if (cost >= 5) return new Color(.97f, .82f, .29f);
            if (cost >= 4) return new Color(.74f, .41f, .93f);
            if (cost >= 3) return new Color(.27f, .7f, 1f);
            if (cost >= 2) return new Color(.31f, .84f, .36f);
            return new Color(.74f, .74f, .74f);
        }

        public static Color Faction(string key)
        {
            switch (key)
            {
                case "tribal": return new Color(.69f, .35f, .23f);
                case "farmer": return new Color(.53f, .65f, .24f);
                case "medieval": return new Color(.4f, .57f, .73f);
                case "ancient": return new Color(.7f, .57f, .34f);
                case "viking": return new Color(.26f, .64f, .74f);
                case "dynasty": return new Color(.75f, .3f, .32f);
                case "renaissance": return new Color(.48f, .45f, .74f);
                case "pirate": return new Color(.2f, .64f, .58f);
                case "spooky": return new Color(.6f, .33f, .69f);
                case "wildwest": return new Color(.73f, .46f, .24f);
                case "legacy": return new Color(.75f, .65f, .28f);
                case "good": return new Color(.36f, .68f, .83f);
                case "evil": return new Color(.75f, .24f, .3f);
                case "secret": return new Color(.95f, .18f, .8f);
                case "assassin": return new Color(.82f, .12f, .98f);
                case "rapidfire": return new Color(.15f, .92f, .35f);
                case "brawler": return new Color(1f, .34f, .08f);
                case "arcanist": return new Color(.28f, .22f, 1f);
                case "guardian": return new Color(.08f, .85f, .95f);
                case "gunner": return new Color(1f, .76f, .05f);
                case "vanguard": return new Color(.96f, .12f, .49f);
                case "cavalier": return new Color(.08f, .94f, .69f);
                case "colossus": return new Color(.62f, .88f, .08f);
                case "shapeshifter": return new Color(.98f, .46f, .72f);
                // Unknown keys, including null, get a neutral grey-blue.
                default: return new Color(.36f, .4f, .44f);
            }
        }
    }
}
