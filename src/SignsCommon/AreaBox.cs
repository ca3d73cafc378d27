/*
 * Rectangle area as length times height; 2 by 3 gives 6.
 */
namespace SignsCommon
{
    public class AreaBox : IAreaCalculation
    {
        public double Area(double length, double height)
        {
            return length * height;
        }
    }

}
