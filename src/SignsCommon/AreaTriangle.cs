/*
 * Triangle area as half of run times rise; 4 and 3 give 6.
 */
namespace SignsCommon
{
    public class AreaTriangle : IAreaCalculation
    {
        public double Area(double run, double rise)
        {
            return .5 * run * rise;
        }
    }
}
