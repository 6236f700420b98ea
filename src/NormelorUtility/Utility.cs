/*
 * Fades a CanvasGroup's alpha linearly in a coroutine started on a host MonoBehaviour. It can
 * optionally switch the group's input on or off once the fade ends.
 */
using System.Collections;
using UnityEngine;

namespace NormelorUtility
{
    public static class Utility
    {
        /// <summary>
        /// Moves the group's alpha to targetAlpha over duration, in a coroutine on host.
        /// </summary>
        public static void FadeCanvasGroup(CanvasGroup canvasGroup, float targetAlpha, float duration, MonoBehaviour host,
            bool animateInteractivity = false)
        {
            host.StartCoroutine(Fade(canvasGroup, targetAlpha, duration, animateInteractivity));
        }

        private static IEnumerator Fade(CanvasGroup canvasGroup, float targetAlpha, float duration, bool animateInteractivity)
        {
            float startAlpha = canvasGroup.alpha;
            // From alpha 0 to 1 over 0.1 s at 1/60 s a frame, the alpha goes 0, 0.17, 0.33 and so
            // on for about six frames. A duration of zero or less skips the loop.
            for (float time = 0; time < duration; time += Time.deltaTime)
            {
                canvasGroup.alpha = startAlpha + (targetAlpha - startAlpha) * time / duration;
                yield return null;
            }

            // This sets the exact target, since the loop stops one step short of it.
            canvasGroup.alpha = targetAlpha;
            // Input follows the target: fading to 0 disables interaction and raycasts, and any
            // target above 0 enables them.
            if (animateInteractivity)
                canvasGroup.interactable = canvasGroup.blocksRaycasts = targetAlpha > 0;
        }
    }
}
