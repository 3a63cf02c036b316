/*
 * Holds a wheel's X and Z position, steerability and group number.
 */
namespace ZalroNo.ECU
{
    public struct WheelPoint
    {
        public double X;
        public double Z;
        public bool CanSteer;
        public int Group;
    }
}
