using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ElriRio.TalnedexGPT
{
    /// <summary>
    /// A speech bubble in the world that turns to face the camera: the dealer's
    /// lines and his dice rolls.
    /// </summary>
    public class TalnedexBubble : MonoBehaviour
    {
        public TextMeshPro text;
        public Transform background;
        public string speaker = "TalnedexGPT";
        float hideAt;

        // The speaker's name in color ahead of each line.
        string NameTag => "<color=#7CF0B4>" + speaker + "</color>: ";

        public void Say(string line, bool danger = false)
        {
            // A plain line cancels any roll, or LateUpdate would overwrite it on the next frame.
            rollEndsAt = -1f;
            Show(NameTag + (danger ? "<color=#FF5A5A>" + line + "</color>" : line), 3.5f);
        }

        float rollEndsAt = -1f;
        int rollResult;
        int shownFace = 1;
        float nextFaceAt;

        /// <summary>The roll in the air: faces flickering until the result is told.</summary>
        public void ShowRolling(int result, float seconds)
        {
            rollResult = result;
            rollEndsAt = Time.time + seconds;
            nextFaceAt = 0f;
            hideAt = rollEndsAt + 2f;
        }

        public void StopRolling() => rollEndsAt = -1f;

        void Show(string content, float seconds)
        {
            EnsureFont();
            text.text = content;
            hideAt = Time.time + seconds;
            SetVisible(true);
        }

        // Falls back to the game's chat font when none is set.
        void EnsureFont()
        {
            if (text.font == null && HUDManager.Instance != null && HUDManager.Instance.chatText != null)
                text.font = HUDManager.Instance.chatText.font;
        }

        void SetVisible(bool visible)
        {
            text.gameObject.SetActive(visible);
            background.gameObject.SetActive(visible);
        }

        void LateUpdate()
        {
            if (rollEndsAt > 0f)
            {
                if (Time.time < rollEndsAt)
                {
                    if (Time.time >= nextFaceAt)
                    {
                        // Advances one or two faces and wraps to 1. For example, 5 gives 6, or 7,
                        // which wraps to 1.
                        shownFace = shownFace % 6 + 1 + Random.Range(0, 2);
                        if (shownFace > 6) shownFace = 1;
                        // The faces change more slowly as the roll settles.
                        float slowdown = Mathf.Clamp01((rollEndsAt - Time.time) / 3f);
                        nextFaceAt = Time.time + Mathf.Lerp(0.35f, 0.06f, slowdown);
                    }
                    // Called every frame while rolling, so hideAt keeps moving 1 s ahead.
                    Show(NameTag + "rolling... <b>[" + shownFace + "]</b>", 1f);
                }
                else
                {
                    Show(NameTag + "rolled a <b>" + rollResult + "</b>", 2f);
                    // Any value of 0 or below means no roll.
                    rollEndsAt = -1f;
                }
            }

            if (Time.time > hideAt && text.gameObject.activeSelf) SetVisible(false);

            var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            Camera camera = local != null ? local.gameplayCamera : Camera.main;
            // The round's active camera wins when there is one, so spectators can read it too.
            if (StartOfRound.Instance != null && StartOfRound.Instance.activeCamera != null)
                camera = StartOfRound.Instance.activeCamera;
            if (camera != null)
            {
                Vector3 away = transform.position - camera.transform.position;
                // Forward points away from the camera, so the text reads unmirrored from the
                // camera's side.
                transform.rotation = Quaternion.LookRotation(away);
            }
        }
    }
}
