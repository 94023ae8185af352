using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BuildMenu
{
    // The look of the window's own parts, which the user may change with art
    // files beside the plug-in (icons/ui_<role>.png), as section icons work.
    internal static class UiLook
    {
        private static readonly List<(Image image, string role)> dressed = new List<(Image, string)>();

        // Remembered until the part it belongs to is finished.
        public static void Dress(Image image, string role)
        {
            if (image != null) dressed.Add((image, role));
        }

        // Every recorded image under the finished part takes the user's art
        // for its role, sliced; without a file it stays as built.
        public static void Created(RectTransform part)
        {
            dressed.RemoveAll(d => d.image == null);
            foreach (var (image, role) in dressed)
            {
                if (!image.transform.IsChildOf(part)) continue;
                var sprite = Icons.Get("ui_" + role);
                if (sprite == null) continue;
                image.sprite = sprite;
                image.type = Image.Type.Sliced;
            }
        }

        // The colour at the centre of the user's art for the role, else the fallback.
        public static Color Tint(string role, Color fallback)
        {
            var sprite = Icons.Get("ui_" + role);
            return sprite != null ? sprite.texture.GetPixel(sprite.texture.width / 2, sprite.texture.height / 2) : fallback;
        }
    }
}
