/*
 * Run stores a length and an unscaled-time deadline in static fields, and until that deadline each
 * Blink's OnGUI draws a black texture over the screen: fully opaque for the first quarter, then
 * fading out linearly.
 */
#nullable enable
using UnityEngine;

namespace Anomalies {
    // short black hold over the whole screen that then fades out
    internal class Blink : MonoBehaviour {
        private static float until;
        private static float length;
        private static Texture2D? black;

        internal static void Run(float seconds) {
            length = seconds;
            until = Time.unscaledTime + seconds;
        }

        private void OnGUI() {
            var left = until - Time.unscaledTime;
            if (left <= 0) return;
            if (black == null) {
                black = new Texture2D(1, 1);
                black.SetPixel(0, 0, Color.black);
                black.Apply();
            }

            var t = 1f - left / Mathf.Max(0.01f, length);
            // For example, with length 2 and 1 s left, t is 0.5 and alpha is 1 - 0.25/0.75 ≈ 0.67.
            var alpha = t < 0.25f ? 1f : 1f - (t - 0.25f) / 0.75f;
            GUI.color = new Color(1, 1, 1, alpha);
            GUI.depth = -1000;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), black);
            // Restores the tint so later GUI drawing isn't faded.
            GUI.color = Color.white;
        }
    }
}
