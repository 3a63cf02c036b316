// The car as a player gets it: built in the SPH from the shipped parts (body, its four wheels and a
// race seat), then launched into flight with a kerbal in the seat.
using System.IO;
using System.Linq;

static class Car
{
    public const string Body = "kda-coupe-body", Seat = "kda-race-seat";

    // Boots, opens the SPH and builds the car; returns the body in the editor.
    public static Part InEditor()
    {
        Harness.Boot();
        Host.GoToEditor(EditorFacility.SPH);
        return Build();
    }

    // Builds the car in the open editor: the body, its wheels and the race seat on the driver node.
    public static Part Build()
    {
        Part body = Host.BuildCar(Body);
        Host.Attach(body, "driver", Seat);
        return body;
    }

    // The shipped imported car: its complete template loaded in the SPH; returns the body.
    public static Part ImportedInEditor()
    {
        Harness.Boot();
        Host.GoToEditor(EditorFacility.SPH);
        Host.LoadCraft(Path.Combine(Host.Root, "GameData", "KDAVehicles", "Prebuilds", "KDA Imported AWD.craft"));
        return EditorLogic.fetch.ship.parts[0];
    }

    // The built car launched: the active vessel, landed.
    public static Vessel Launched()
    {
        InEditor();
        return Host.Launch();
    }

    public static T Module<T>(this Vessel v) where T : class => v.rootPart.FindModuleImplementing<T>();
    public static Part Wheel(this Vessel v, string corner) => v.parts.First(p => p.partInfo.name == "kda-coupe-" + corner);
}
