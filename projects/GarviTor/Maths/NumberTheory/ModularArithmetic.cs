/*
 * Reduces a signed integer into [0, modulus). When C#'s remainder is negative it is shifted up, so
 * −7 with modulus 5 gives 3; a modulus of 0 throws DivideByZeroException.
 */
using System;

namespace GarviTor.Maths.NumberTheory
{
    public static class ModularArithmetic
    {
        public static Int32 ModularReduction(Int32 value,
                                             UInt32 modulus)
        {
            if (value >= 0 && value < modulus)
            {
                return value;
            }
            Int32 i = (Int32) modulus;
            Int32 result = value % i;
            if (result < 0)
            {
                return result + i;
            }
            return result;
        }
    }
}
