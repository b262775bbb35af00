using UnityEngine;

namespace ElriRio.LootBug;

/// <summary>
/// Hides the bug's own meshes (its radar icon stays) and shows a photo on an oval in their place.
/// </summary>
public class LootBugFace : MonoBehaviour
{
    public EnemyAI bug;

    private Transform face;
    private Vector3 scale = Vector3.one;

    private void Start()
    {
        var radar = LayerMask.NameToLayer("MapRadar");
        foreach (var rend in GetComponentsInChildren<Renderer>(true))
            if (rend.gameObject.layer != radar && (rend is SkinnedMeshRenderer or MeshRenderer))
                rend.forceRenderingOff = true;

        var go = new GameObject("PhotoFace");
        go.layer = LayerMask.NameToLayer("Enemies");
        face = go.transform;
        face.SetParent(transform, false);

        // Local offsets are divided by the bug's world scale so the face keeps a fixed world size.
        // At a lossy y of 2, a local height of 0.375 still puts the face 0.75 m up. The 0.001
        // floor keeps a zero scale from dividing by zero.
        var lossy = transform.lossyScale;
        scale = new Vector3(
            Mathf.Max(Mathf.Abs(lossy.x), 0.001f),
            Mathf.Max(Mathf.Abs(lossy.y), 0.001f),
            Mathf.Max(Mathf.Abs(lossy.z), 0.001f));

        face.localPosition = new Vector3(0f, 0.75f / scale.y, 0f);
        face.localScale = new Vector3(0.9f / scale.x, 1.15f / scale.y, 1f / scale.z);

        Plugin.Log.LogInfo($"Loot bug photo on; the bug's own scale is {lossy}.");

        go.AddComponent<MeshFilter>().sharedMesh = LootBugPhoto.Oval();
        go.AddComponent<MeshRenderer>().sharedMaterial = LootBugPhoto.Material();
    }

    // After every animation pass, turn the face toward the active camera;
    // once the bug is dead, lay it flat on the ground.
    private void LateUpdate()
    {
        if (face == null) return;
        if (bug != null && bug.isEnemyDead)
        {
            face.localPosition = new Vector3(0f, 0.06f / scale.y, 0f);
            face.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            return;
        }
        var cam = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
        if (cam == null) return;
        var toCam = Vector3.ProjectOnPlane(cam.transform.position - face.position, Vector3.up);
        // Skipped when the camera is within 0.1 m horizontally, where the direction is too short
        // to aim by.
        if (toCam.sqrMagnitude > 0.01f)
            face.rotation = Quaternion.LookRotation(toCam);
    }
}
