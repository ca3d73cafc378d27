/*
 * Circle area as pi times radius squared; the second argument is ignored.
 */
using System;

namespace SignsCommon
{
    public class AreaCircle : IAreaCalculation
    {
        public double Area(double radius, double notused)
        {
            return Math.PI * radius * radius;
        }
    }

}
