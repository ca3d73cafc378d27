/*
 * Contract for computing an area from two numeric inputs.
 */
namespace BraviLia {
    interface IAreaCalculation {
        double Area(double a, double b);
    }
}
