/*
 * Draws a full-screen overlay that animates a die roll for the local player and then shows whether
 * the rolled face was marked unlucky. The single instance is created on the first read of
 * Instance, survives scene loads, and builds its canvas, die, pips, badge and result line once.
 * ShowRoll records the target face, the unlucky bit mask and the end time, then shows the overlay.
 * Update swaps random faces with a spin and a hop until the end time, then settles on the result
 * and colors it. Hide and HideIfFor stop the roll, and Update also hides the overlay once the
 * local player is missing or dead.
 */
using GameNetcodeStuff;
using System.Text;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace ElriRio.TalnedexGPT
{
    /// <summary>
    /// The dice you see: a die of little squares that tumbles and slows down to the
    /// number you rolled, then settles with a verdict beside it.
    /// </summary>
    public class DiceHud : MonoBehaviour
    {
        static DiceHud instance;
        /// <summary>
        /// HasInstance checks without creating, whereas reading Instance creates the overlay.
        /// </summary>
        public static bool HasInstance => instance != null;
        public static DiceHud Instance => instance != null ? instance : instance = Create();

        GameObject root;
        RectTransform die;
        Image dieFace;
        // Pip indices shown for each face.
        static readonly int[][] Faces =
        {
            null, new[] { 3 }, new[] { 0, 6 }, new[] { 0, 3, 6 },
            new[] { 0, 1, 5, 6 }, new[] { 0, 1, 3, 5, 6 }, new[] { 0, 1, 2, 4, 5, 6 },
        };
        /// <summary>
        /// The seven slots form a 3-by-3 grid without its top and bottom middles, 45 units apart: 0
        /// and 1 are the top corners, 2 to 4 the middle row with 3 at the center, and 5 and 6 the
        /// bottom corners. Face 6 lights 0, 1, 2, 4, 5 and 6 and leaves the center dark, and
        /// Faces[0] is null, so valid faces run from 1 to 6.
        /// </summary>
        static readonly Vector2[] PipPositions =
        {
            new Vector2(-45, 45), new Vector2(45, 45), new Vector2(-45, 0), new Vector2(0, 0),
            new Vector2(45, 0), new Vector2(-45, -45), new Vector2(45, -45),
        };
        readonly Image[] pips = new Image[7];
        TextMeshProUGUI unluckyText, resultText;

        /// <summary>
        /// rollStart and rollEnd bound the tumble, nextFaceAt is when the tumbling face may change
        /// next, and shownFace is the face on screen during the tumble.
        /// </summary>
        float rollStart, rollEnd;
        int result, unluckyMask;
        float nextFaceAt;
        bool rolling;
        int shownFace = 1;

        static DiceHud Create()
        {
            var holder = new GameObject("TalnedexGPT DiceHud");
            // DontDestroyOnLoad keeps the overlay, and the static reference to it, valid across
            // scene changes.
            Object.DontDestroyOnLoad(holder);
            var hud = holder.AddComponent<DiceHud>();
            hud.Build();
            return hud;
        }

        void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500; // over the HUD
            var scaler = gameObject.AddComponent<CanvasScaler>();
            // The canvas scales against 1920x1080, so every pixel size and offset below is in that
            // reference space.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);

            root = new GameObject("Root", typeof(RectTransform));
            root.transform.SetParent(transform, false);
            Stretch((RectTransform)root.transform);

            // The die: a dark backplate with a pale face and its pips over it.
            var dieObj = new GameObject("Die", typeof(RectTransform));
            dieObj.transform.SetParent(root.transform, false);
            // The 150 backplate extends 6 units beyond the 138 face on each side, and that margin
            // reads as the die's border.
            dieObj.AddComponent<Image>().color = new Color(0.08f, 0.08f, 0.08f);
            die = (RectTransform)dieObj.transform;
            die.sizeDelta = new Vector2(150, 150);
            dieFace = NewImage("Face", die, new Vector2(138, 138), Vector2.zero, new Color(0.95f, 0.93f, 0.88f));
            // All seven pips are created once; SetFace only toggles which ones are enabled.
            for (int i = 0; i < 7; i++)
                pips[i] = NewImage("Pip" + i, die, new Vector2(26, 26), PipPositions[i], new Color(0.1f, 0.1f, 0.1f));

            // The unlucky faces, top-right.
            var badge = NewImage("Unlucky", (RectTransform)root.transform, new Vector2(260, 110),
                Vector2.zero, new Color(0.55f, 0.05f, 0.05f, 0.9f));
            var badgeRect = badge.rectTransform;
            // Anchor and pivot sit at the top-right corner, and the badge is placed 40 units in
            // from each edge.
            badgeRect.anchorMin = badgeRect.anchorMax = new Vector2(1, 1);
            badgeRect.pivot = new Vector2(1, 1);
            badgeRect.anchoredPosition = new Vector2(-40, -40);
            unluckyText = NewText("UnluckyText", badgeRect, 40);

            var resultObj = new GameObject("Result", typeof(RectTransform));
            resultObj.transform.SetParent(root.transform, false);
            var resultRect = (RectTransform)resultObj.transform;
            resultRect.sizeDelta = new Vector2(900, 90);
            // Placed 140 below the center, while the die rests at 40 above it.
            resultRect.anchoredPosition = new Vector2(0, -140);
            resultText = resultObj.AddComponent<TextMeshProUGUI>();
            resultText.alignment = TextAlignmentOptions.Center;
            resultText.fontSize = 48;
            // The overlay starts hidden until ShowRoll turns it on.
            root.SetActive(false);
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        static Image NewImage(string name, RectTransform parent, Vector2 size, Vector2 pos, Color color)
        {
            var obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(parent, false);
            var rect = (RectTransform)obj.transform;
            rect.sizeDelta = size;
            rect.anchoredPosition = pos;
            var image = obj.AddComponent<Image>();
            image.color = color;
            return image;
        }

        static TextMeshProUGUI NewText(string name, RectTransform parent, float size)
        {
            var obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(parent, false);
            Stretch((RectTransform)obj.transform);
            var text = obj.AddComponent<TextMeshProUGUI>();
            text.alignment = TextAlignmentOptions.Center;
            text.fontSize = size;
            text.color = Color.white;
            return text;
        }

        // The game's own chat font, when the HUD has one.
        void UseGameFont()
        {
            var font = HUDManager.Instance != null && HUDManager.Instance.chatText != null
                ? HUDManager.Instance.chatText.font : null;
            if (font == null) return;
            unluckyText.font = font;
            resultText.font = font;
        }

        // Starts a roll that lands on roll; the bits of mask mark the unlucky faces.
        public void ShowRoll(int roll, int mask, float seconds)
        {
            UseGameFont();
            result = roll;
            unluckyMask = mask;
            rollStart = Time.time;
            rollEnd = Time.time + seconds;
            // Zero makes the first Update pick a new face at once.
            nextFaceAt = 0f;
            rolling = true;
            var names = new StringBuilder();
            for (int i = 1; i <= 6; i++)
                if ((mask & (1 << i)) != 0) names.Append(names.Length == 0 ? "" : "  ").Append(i);
            unluckyText.text = "<size=60%>UNLUCKY</size>\n<b>" + names + "</b>";
            resultText.text = "";
            // Scale and face color are reset because a previous settled roll left the die enlarged
            // and tinted.
            die.localScale = Vector3.one;
            dieFace.color = new Color(0.95f, 0.93f, 0.88f);
            root.SetActive(true);
        }

        public void Hide()
        {
            rolling = false;
            if (root != null) root.SetActive(false);
        }

        // Hides only when the given player is the local one.
        public void HideIfFor(PlayerControllerB player)
        {
            // Comparing against the local controller lets callers pass any player, and only the
            // overlay of that player's own client is hidden.
            if (player != null && player == GameNetworkManager.Instance.localPlayerController)
                Hide();
        }

        void SetFace(int face)
        {
            for (int i = 0; i < 7; i++) pips[i].enabled = false;
            // All pips are cleared first, so no pip from the previous face stays lit.
            foreach (int pip in Faces[face]) pips[pip].enabled = true;
        }

        void Update()
        {
            if (!rolling) return;
            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // A missing or dead local player ends the roll and hides the overlay at once, even
            // mid-tumble.
            if (local == null || local.isPlayerDead) { Hide(); return; }

            // Tumbles until rollEnd, then settles on the result.
            if (Time.time < rollEnd)
            {
                // t runs from 0 to 1 over the roll and drives every easing below.
                float t = Mathf.InverseLerp(rollStart, rollEnd, Time.time);
                if (Time.time >= nextFaceAt)
                {
                    int next;
                    // The loop redraws until the face differs from the current one, so every
                    // change is visible; each draw succeeds five times in six.
                    do { next = Random.Range(1, 7); } while (next == shownFace);
                    shownFace = next;
                    SetFace(shownFace);
                    // The gap grows with t squared: 0.05 s at the start, about 0.14 s at t 0.5
                    // (0.05 plus 0.35 times 0.25), and close to 0.4 s near the end.
                    nextFaceAt = Time.time + Mathf.Lerp(0.05f, 0.4f, t * t); // faces change more slowly
                }
                // Fast tumble: spins off, slows down, and settles straight.
                float spin = (1f - t) * 900f;
                // Spin speed falls linearly from 900 degrees a second to zero and is added to the
                // current angle each frame.
                die.localRotation = Quaternion.Euler(0, 0, die.localEulerAngles.z + spin * Time.deltaTime);
                // The absolute sine gives four bounces over the roll, each one lower as (1 - t)
                // shrinks the 60-unit height, on top of the 40-unit rest position.
                float hop = Mathf.Abs(Mathf.Sin(t * Mathf.PI * 4)) * (1f - t) * 60f;
                die.anchoredPosition = new Vector2(0, 40 + hop);
                return;
            }
            // Rolling is cleared first, so the settled state is applied once and later frames
            // return at the top.
            rolling = false;
            SetFace(result);
            die.localRotation = Quaternion.identity;
            die.anchoredPosition = new Vector2(0, 40);
            // This is the same bit test the badge uses: with mask 10, a result of 3 is unlucky and
            // turns the face red, while a 4 turns it green.
            bool unlucky = (unluckyMask & (1 << result)) != 0;
            dieFace.color = unlucky ? new Color(1f, 0.55f, 0.55f) : new Color(0.6f, 1f, 0.7f);
            // The 15 percent enlargement marks the final face.
            die.localScale = Vector3.one * 1.15f;
            resultText.text = unlucky
                ? "<color=#FF5A5A>Too bad for you!</color>"
                : "<color=#7CF0B4>You're lucky...</color>";
        }
    }
}
