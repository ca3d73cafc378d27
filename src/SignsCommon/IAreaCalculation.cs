using System.Linq;

namespace SignsCommon
{
    /// <summary>
    /// Implementations return square inches from two dimensions, e.g. 24 by 36 gives 864.
    /// </summary>
    internal interface IAreaCalculation
    {
        /// <summary>
        /// Calculate an area from 2 dimensions, usually width x height
        /// </summary>
        /// <param name="a">dim 1</param>
        /// <param name="b">dim 2</param>
        /// <returns>area in square inches</returns>
        double Area(double a, double b);
    }
}
