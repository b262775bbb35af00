using System.Linq;
using TMPro;
using UnityEngine;

namespace ElriRio.TalnedexGPT;

/// <summary>
/// Fades a text's colour with the amount of scene light reaching its spot, sampled from the
/// scene's lights by range, spot cone and line of sight.
/// </summary>
public class LitByScene : MonoBehaviour
{
    public TMP_Text text = null!;
    public Color litColor = Color.white;
    private Light[] lights = new Light[0];
    private float nextListAt;

    // sampled a few times a second rather than every frame
    private float nextSampleAt;
    private float level;
    private float shown;

    /// <summary>
    /// shown is reset so that re-enabling fades in from dark.
    /// </summary>
    private void OnEnable() { shown = 0f; Apply(); }

    private void Update()
    {
        if (Time.time >= nextListAt)
        {
            // The random extra spreads refreshes across instances.
            nextListAt = Time.time + 2f + UnityEngine.Random.value;
            // lights come and go, so the list is refreshed every few seconds
            lights = UnityEngine.Object.FindObjectsOfType<Light>();
        }
        if (Time.time >= nextSampleAt)
        {
            nextSampleAt = Time.time + 0.15f;
            level = Sample();
        }
        if (!Mathf.Approximately(shown, level))
        {
            // At 4 per second, a full fade takes 0.25 s.
            shown = Mathf.MoveTowards(shown, level, Time.deltaTime * 4f);
            Apply();
        }
    }

    private void Apply()
    {
        if (text == null) return;
        var c = litColor * shown;
        // Alpha reaches full at a third of the light, while the colour keeps scaling up to full
        // light.
        c.a = litColor.a * Mathf.Clamp01(shown * 3f);
        text.color = c;
    }

    private float Sample()
    {
        var at = transform.position;
        int mask = StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
            : ~4; // everything but Ignore Raycast
        float sum = 0f;

        foreach (var light in lights)
        {
            if (light == null || !light.isActiveAndEnabled || light.intensity <= 0f) continue;

            float contribution;
            if (light.type == LightType.Directional)
            {
                // Directional lights skip the distance and wall checks. Times 1.6 this alone
                // reaches 1.
                contribution = 1f; // uniform
            }
            else
            {
                var delta = at - light.transform.position;
                float distance = delta.magnitude;
                if (distance >= light.range) continue;

                // Example: distance 5 and range 10 give 0.5² = 0.25, which counts as 0.4.
                contribution = 1f - distance / light.range;
                contribution *= contribution; // real light falls off with the square, not linearly

                if (light.type == LightType.Spot)
                {
                    float half = light.spotAngle * 0.5f;
                    float angle = Vector3.Angle(light.transform.forward, delta);
                    if (angle >= half) continue;
                    // Fades over the outer 35% of the half-angle. Example: a 60° spot fades across
                    // its last 10.5°.
                    contribution *= Mathf.Clamp01((half - angle) / (half * 0.35f)); // the edge of the cone isn't a cliff
                }

                // too faint to count, or a wall in between
                if (contribution < 0.02f || (distance > 0.3f
                    && Physics.Linecast(light.transform.position, at, mask,
                        QueryTriggerInteraction.Ignore)))
                    continue;
            }

            sum += contribution * 1.6f;
            // Stops early once fully lit.
            if (sum >= 1f) return 1f;
        }

        return Mathf.Clamp01(sum);
    }
}
