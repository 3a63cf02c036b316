using UnityEngine;

// Attached to the kerbal's portrait camera: adds a fill light for layer 16 and
// hides helmet renderers unless shown, restoring every renderer after rendering.
public sealed class KDAPortraitRender : MonoBehaviour
{
    public Kerbal Crew;
    private Renderer[] renderers;
    private bool[] enabledBefore;
    private Light fill;

    private void OnPreCull()
    {
        if (Crew == null) return;
        if (fill == null)
        {
            // Created lazily on the first cull of this camera.
            fill = gameObject.AddComponent<Light>();
            fill.type = LightType.Point;
            fill.color = new Color(1f, 0.95f, 0.9f);
            fill.intensity = 1.2f;
            fill.range = 2f;
            // The fill light only affects layer 16.
            fill.cullingMask = 1 << 16;
            fill.shadows = LightShadows.None;
        }
        fill.enabled = true;
        if (renderers == null)
        {
            // Cached once. Renderers added to the kerbal later are not affected.
            renderers = Crew.GetComponentsInChildren<Renderer>(true);
            enabledBefore = new bool[renderers.Length];
        }
        // Remember each renderer's state and hide the helmet unless it is shown; a hidden renderer
        // stays hidden.
        for (int i = 0; i < renderers.Length; ++i)
            if (renderers[i] != null)
            {
                // States are captured every frame just before changing them, so OnPostRender
                // restores exactly what this pass altered.
                enabledBefore[i] = renderers[i].enabled;
                renderers[i].enabled = enabledBefore[i] && (!AlveVoVisual.IsHelmet(renderers[i].transform, Crew.transform) || Crew.showHelmet);
            }
    }

    private void OnPostRender()
    {
        // Turned off after rendering so the fill light only shows for this camera.
        if (fill != null) fill.enabled = false;
        if (renderers == null) return;
        for (int i = 0; i < renderers.Length; ++i) if (renderers[i] != null) renderers[i].enabled = enabledBefore[i];
    }

    private void OnDestroy() { if (fill != null) Destroy(fill); }
}
