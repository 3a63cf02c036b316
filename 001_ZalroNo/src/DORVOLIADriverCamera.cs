/*
 * Shifts the internal (IVA) camera by a per-vehicle offset while the IVA view is on a kerbal
 * seated in the HUD's vessel, and moves the flight camera to the matching world position.
 * LateUpdate runs after most scripts because of the high execution order. OnDisable redoes the
 * camera update without the offset if the view is still owned.
 */
using UnityEngine;

[DefaultExecutionOrder(2000)]
public sealed class DORVOLIADriverCamera : MonoBehaviour
{
    public DORVOLIAHud Hud;
    InternalCamera owned;

    public Vector3 AppliedBodyOffset { get; private set; }
    public bool Applied { get; private set; }
    public InternalCamera DriverCamera { get { return owned; } }

    static void SyncWorld(InternalCamera camera)
    {
        if (FlightCamera.fetch != null)
            FlightCamera.fetch.transform.position = InternalSpace.InternalToWorld(camera.transform.position);
    }

    void LateUpdate()
    {
        // Reset every frame, so Applied and AppliedBodyOffset describe only the current frame.
        Applied = false;
        AppliedBodyOffset = Vector3.zero;
        CameraManager camera = CameraManager.Instance;
        Kerbal ivaKerbal = camera == null ? null : camera.IVACameraActiveKerbal;
        bool ownedIva = HighLogic.LoadedSceneIsFlight && Hud != null && Hud.vessel != null && camera != null
            && camera.currentCameraMode == CameraManager.CameraMode.IVA && ivaKerbal != null
            && ivaKerbal.InPart != null && ivaKerbal.InPart.vessel == Hud.vessel;
        if (!ownedIva) { owned = null; return; }

        InternalCamera driver = InternalCamera.Instance;
        if (driver == null) return;
        // The offset is added after UpdateState, so each frame's += starts from where UpdateState
        // leaves the camera.
        driver.UpdateState();
        owned = driver;
        Hud.SetCameraPosition(Hud.cameraSide, Hud.cameraForward, Hud.cameraHeight);
        Vector3 body = Hud.CameraPositionBody;
        Quaternion partToInternal = InternalSpace.WorldToInternal(Hud.part.transform.rotation);
        driver.transform.position += partToInternal * body;
        // Keeps the flight camera at the world equivalent of the shifted internal camera.
        SyncWorld(driver);
        AppliedBodyOffset = body;
        Applied = true;
    }

    void OnDisable()
    {
        CameraManager camera = CameraManager.Instance;
        Kerbal ivaKerbal = camera == null ? null : camera.IVACameraActiveKerbal;
        bool camerasStillOwned = owned != null && Hud != null && camera != null
            && camera.currentCameraMode == CameraManager.CameraMode.IVA && ivaKerbal != null
            && ivaKerbal.InPart != null && ivaKerbal.InPart.vessel == Hud.vessel;
        if (camerasStillOwned) { owned.UpdateState(); SyncWorld(owned); }
        owned = null;
        Applied = false;
    }
}
