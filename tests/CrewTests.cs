// Seats and crew: the race seat and doorway marker on the car, its crew from the roster.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class CrewTests
{
    const string Seat = "kda-race-seat", Marker = "kda-doorway-marker", Ready = "Door linked / stock B boarding + portrait EVA";

    // The car in the SPH with its race seat (and a passenger seat), and the doorway marker, which the
    // rotate tool turns to point out of the right-hand side.
    static void InEditor(bool passenger = false, bool inward = false)
    {
        Part body = Car.InEditor();
        if (passenger) Host.Attach(body, "passenger", Seat);
        Host.Attach(body, "door", Marker).transform.localRotation = Quaternion.LookRotation(inward ? Vector3.right : Vector3.left, Vector3.back);
    }

    static T Module<T>(string part) where T : PartModule =>
        (FlightGlobals.ActiveVessel?.parts ?? EditorLogic.fetch.ship.parts).First(p => p.partInfo.name == part).FindModuleImplementing<T>();
    static KDARaceSeat Driver => Module<KDARaceSeat>(Seat);
    static KDADoorway Door => Module<KDADoorway>(Marker);
    static ProtoCrewMember Kerbal(string name) => HighLogic.CurrentGame.CrewRoster[name + " Kerman"];
    static Collider Boarding(KDARaceSeat seat) => seat.part.FindModelTransform("KDAAirlock").GetComponent<Collider>();
    // The hatch lies this far out along the marker's arrow.
    static float HatchOut(KDARaceSeat seat) => Vector3.Dot(seat.part.airlock.position - Door.transform.position, Door.transform.forward);

    // C1: the marker's channel and stand-off, set in the SPH, link the seat on that channel and set its exit point; in flight the marker is hidden.
    [Fact]
    public void DoorwayMarkerChannelAndStandOff()
    {
        InEditor();
        Host.SetField(Door, "channel", 2f);
        Host.SetField(Door, "standOff", 1f);
        Host.SetField(Driver, "channel", 2f);
        Assert.Equal("1 real IVA crew slot / channel 2", Driver.status);
        Assert.All(Door.part.GetComponentsInChildren<Renderer>(), r => Assert.True(r.enabled));

        Host.Launch(); Host.Seconds(0.3f);
        Assert.Same(Door, Driver.Door);
        Assert.Equal(1f, HatchOut(Driver), 3);
        Assert.Equal("Linked seat exits here", Door.status);
        Assert.All(Door.part.GetComponentsInChildren<Renderer>(), r => Assert.False(r.enabled));
        Assert.All(Door.part.GetComponentsInChildren<Collider>(), c => Assert.False(c.enabled));
    }

    // C2: the seat's hatch is the part's airlock outside the marker, stepped out past the front wheel that blocks it; of the seats with a free slot only the one nearest the door boards.
    [Fact]
    public void SeatDoorLink()
    {
        InEditor(passenger: true);
        Host.SetField(Door, "standOff", 0.2f);
        Vessel v = Host.Launch(); Host.Seconds(0.3f);
        KDARaceSeat[] seats = v.parts.Select(p => p.FindModuleImplementing<KDARaceSeat>()).Where(s => s != null).ToArray();
        Assert.All(seats, s => Assert.Equal(Ready, s.status));
        Assert.Same(seats[0].part.FindModelTransform("KDAAirlock"), seats[0].part.airlock);
        Assert.Equal(0.35f, HatchOut(seats[0]), 3);
        Assert.All(seats, s => Assert.False(Boarding(s).enabled));

        Assert.NotNull(Host.Eva(Kerbal("Bill"))); Host.Seconds(0.3f);
        Assert.True(Boarding(seats[1]).enabled);
        Assert.False(Boarding(seats[0]).enabled);
        Assert.NotNull(Host.Eva(Kerbal("Jebediah"))); Host.Seconds(0.3f);
        Assert.True(Boarding(seats[0]).enabled);
        Assert.False(Boarding(seats[1]).enabled);
    }

    // C3: with no marker on the seat's channel the hatch is not ready: stock EVA and the seat's exit event are refused with its status.
    [Fact]
    public void EvaRefusedUntilHatchReady()
    {
        InEditor();
        Host.SetField(Door, "channel", 2f);
        Host.Launch(); Host.Seconds(0.3f);
        Assert.Null(Host.Eva(Kerbal("Jebediah")));
        Host.Event(Driver.part, "Exit through doorway");
        Assert.Equal(new[] { "Add matching doorway marker", "Add matching doorway marker" }, Host.Messages);
        Assert.Contains(Kerbal("Jebediah"), Driver.part.protoModuleCrew);
    }

    // C4: "Enter driver view" puts the camera in IVA on the seated kerbal.
    [Fact]
    public void EnterDriverView()
    {
        InEditor();
        Host.Launch();
        Host.Event(Driver.part, "Enter driver view");
        Assert.Equal(CameraManager.CameraMode.IVA, CameraManager.Instance.currentCameraMode);
        Assert.Same(Kerbal("Jebediah").KerbalRef, CameraManager.Instance.IVACameraActiveKerbal);
    }

    // C5: "Exit through doorway" takes the kerbal out of the seat to the hatch outside the marker, back to the flight camera.
    [Fact]
    public void ExitThroughDoorway()
    {
        InEditor();
        Host.Launch();
        Host.Event(Driver.part, "Enter driver view");
        Host.Event(Driver.part, "Exit through doorway");
        Assert.Empty(Driver.part.protoModuleCrew);
        Vector3 outside = Door.transform.position + Door.transform.forward * Door.standOff;
        Assert.True(Vector3.Distance(outside, Kerbal("Jebediah").KerbalRef.transform.position) < 1e-3f);
        Assert.Equal(CameraManager.CameraMode.Flight, CameraManager.Instance.currentCameraMode);
    }

    // C6: the seated kerbal's clone shows on the seat with the flight camera, not in IVA; the portrait camera draws the kerbal without the helmet the game took off, nor a part hidden on it.
    [Fact]
    public void SeatedKerbalVisualAndPortrait()
    {
        InEditor();
        Host.Launch(); Host.Frames(1);
        var visual = Driver.GetComponent<AlveVoVisual>();
        Kerbal jeb = Kerbal("Jebediah").KerbalRef;
        Transform clone = Driver.part.transform.Find("KDA seated crew visual");
        Assert.Equal(2, visual.RendererCount);
        Assert.True(Vector3.Distance(Driver.part.transform.position, clone.position) < 1e-3f);
        Renderer helmet = jeb.transform.Find("helmet").GetComponent<Renderer>(), body = jeb.transform.Find("body01").GetComponent<Renderer>();
        Assert.Contains(helmet, jeb.kerbalCam.Drawn);

        jeb.showHelmet = false; Host.Frames(1);
        Assert.NotNull(jeb.kerbalCam.GetComponent<KDAPortraitRender>());
        Assert.Contains(body, jeb.kerbalCam.Drawn);
        Assert.DoesNotContain(helmet, jeb.kerbalCam.Drawn);
        Assert.True(helmet.enabled);
        Assert.False(clone.Find("helmet").GetComponent<Renderer>().enabled);
        body.enabled = false; Host.Frames(1);
        Assert.DoesNotContain(body, jeb.kerbalCam.Drawn);

        Host.Event(Driver.part, "Enter driver view");
        Assert.False(clone.gameObject.activeSelf);
    }

    // C7: with no kerbal aboard the coupe's throttle and steering are held at zero and it stays put;
    // with its race seat crewed it drives, until the driver steps out.
    [Fact]
    public void NoDriverGuard()
    {
        Harness.Boot();
        Host.GoToEditor(EditorFacility.SPH);
        Host.BuildCar(Car.Body);
        Vessel v = Host.Launch();
        Host.Event(v.rootPart, "Engine ON");
        Host.Hold(KeyCode.W); Host.Hold(KeyCode.A); Host.Seconds(1);
        Assert.Equal((0f, 0f, 0.0), (v.ctrlState.wheelThrottle, v.ctrlState.wheelSteer, Math.Round(v.srfSpeed, 3)));
        Host.Release(KeyCode.W); Host.Release(KeyCode.A);

        InEditor();
        v = Host.Launch();
        Host.Event(v.rootPart, "Engine ON");
        Host.Hold(KeyCode.W); Host.Hold(KeyCode.A); Host.Seconds(1);
        Assert.Equal(1f, v.ctrlState.wheelThrottle);
        Assert.True(v.srfSpeed > 1);
        Host.Eva(Kerbal("Jebediah")); Host.Frames(2);
        Assert.Equal(0f, v.ctrlState.wheelThrottle);
        Assert.Equal(0f, v.ctrlState.wheelSteer);
    }

    // C8: crew launched in the imported car's body move to the free race seat and the body takes no more crew; with no seat free they go back to the roster with a message.
    [Fact]
    public void BodyCrewMovedToSeat()
    {
        Car.ImportedInEditor();
        Vessel v = Host.Launch("Jebediah Kerman"); Host.Frames(1);
        Assert.Equal(new[] { Kerbal("Jebediah") }, Driver.part.protoModuleCrew);
        Assert.Same(Driver.part, Kerbal("Jebediah").KerbalRef.InPart);
        Assert.Empty(v.rootPart.protoModuleCrew);
        Assert.Equal(0, v.rootPart.CrewCapacity);

        Car.ImportedInEditor();
        v = Host.Launch(); Host.Frames(1);
        Assert.Equal(new[] { Kerbal("Bill") }, Driver.part.protoModuleCrew);
        Assert.Empty(v.rootPart.protoModuleCrew);
        Assert.Equal(ProtoCrewMember.RosterStatus.Available, Kerbal("Jebediah").rosterStatus);
        Assert.Contains("Jebediah Kerman returned to roster; add and crew a KDA Race Seat.", Host.Messages);
    }

    // C9: in the driver view the body's inward shell (body surface, cabin floor and firewall) shows inside the seat's interior.
    [Fact]
    public void InteriorShellInIva()
    {
        InEditor();
        Vessel v = Host.Launch(); Host.Frames(1);
        var shell = v.rootPart.GetComponent<KDAInteriorShell>();
        Assert.False(shell.Visible);
        Host.Event(Driver.part, "Enter driver view");
        Assert.True(shell.Visible);
        Assert.Equal(3, shell.MeshCount);
        Assert.Same(Driver.part.internalModel.transform, shell.ShellRoot.transform.parent);
    }

    // C10: in flight the crewed seat and the marker weigh nothing; the body and wheels keep their mass.
    [Fact]
    public void SeatAndMarkerMassless()
    {
        InEditor();
        Vessel v = Host.Launch(); Host.Frames(1);
        Assert.NotEmpty(Driver.part.protoModuleCrew);
        Assert.Equal(0.0, Driver.part.physicsMass);
        Assert.Equal(0.0, Door.part.physicsMass);
        Assert.Equal(1.1f, v.rootPart.mass);
        Assert.Equal(0.04f, v.Wheel("FL").mass);
        Assert.Equal(v.rootPart.physicsMass + 4 * 0.04f, v.totalMass, 4);
    }

    // C2 rule: a marker whose arrow points back into the cabin is turned, so the hatch still lies outside it.
    [Fact]
    public void InwardArrowFlipped()
    {
        InEditor(inward: true);
        Host.Launch(); Host.Seconds(0.3f);
        Assert.Equal(Ready, Driver.status);
        Assert.Equal(-Door.standOff, HatchOut(Driver), 3);
    }
}
