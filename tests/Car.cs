// The car as a player gets it: built in the SPH from the shipped parts (body and its four
// wheels), then launched into flight.
using System.Linq;

static class Car
{
    public const string Body = "kda-coupe-body";

    // Boots, opens the SPH and builds the car; returns the body in the editor.
    public static Part InEditor()
    {
        Harness.Boot();
        Host.GoToEditor(EditorFacility.SPH);
        return Host.BuildCar(Body);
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
