using GarviTor.Maths;
using GarviTor.Spatial.Interpolants;
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarviTor.Spatial.Interpolants
{
    /// <summary>
    /// Fits one cubic per interval between consecutive sorted knots. Tangents are one-sided
    /// differences at the two end knots and the average of the neighbouring slopes at interior
    /// knots.
    /// </summary>
    public class CubicHermiteSpline<T> : Interpolant<T> where T : ICloneablePoint<T>
    {
        /// NB: x(t) = p[0] + p[1] * t + p[2]*t*t + p[3]*t*t*t
        // where t = relative = (req - vm)/(vn - vm) and vm and vn are the values at ith and (i+1)th knots, respectively
        // and q and QUERY ARE ACTUAL THREE DIMENSIONAL POINTS.
        // p IS actually a list of vectors.
        public List<List<T>> Coefficients { get; private set; }

        public CubicHermiteSpline(List<double> independentVariables, List<T> dependentVariables)
            : base(independentVariables, dependentVariables)
        {
            // At least three knots are needed because the first interval already reads three
            // knots.
            if (independentVariables.Count < 3)
            {
                throw new ArgumentException(String.Format("Cannot construct a cubic hermite spline with only {0} reference points: at least 3 are required", independentVariables.Count));
            }
            Coefficients = new List<List<T>>();
            ComputeCubicHermiteSpline();
        }

        private void ComputeCubicHermiteSpline()
        {
            double g = 0, h = 0, ip1 = 0, ip2 = 0;
            T Q0 = default(T), Q1 = default(T), Q1P1 = default(T), Q2, Q3;
            T w = default(T), x2, y2, zero = default(T), Q1P2 = default(T), Q2P2 = default(T);

            // Knots are taken in sorted order through m_SortedVariableIndices, not in the order
            // they were given.
            h = m_IndependentVariables[m_SortedVariableIndices[0]];
            ip1 = m_IndependentVariables[m_SortedVariableIndices[1]];
            ip2 = m_IndependentVariables[m_SortedVariableIndices[2]];
            Q1 = m_DependentVariables[m_SortedVariableIndices[0]];
            Q2 = m_DependentVariables[m_SortedVariableIndices[1]];
            Q3 = m_DependentVariables[m_SortedVariableIndices[2]];

            x2 = Q2.Subtract(Q1);
            x2 = x2.Divide(ip1 - h);
            y2 = Q3.Subtract(Q2);
            y2 = y2.Divide(ip2 - ip1);
            Q1P1 = x2.Multiply(ip1 - h);
            x2 = x2.Add(y2);
            w = x2.Multiply(0.5 * (ip1 - h));
            // The coefficients are Q1, m1, -3Q1 - 2m1 + 3Q2 - m2 and 2Q1 + m1 - 2Q2 + m2. This is
            // the Hermite form for t in [0,1], here with start tangent m1 as the one-sided slope
            // and end tangent w as the averaged slope, both times the interval width.
            Coefficients.Add(new List<T> { Q1, Q1P1, Q1.Multiply(-3).Add(Q1P1.Multiply(-2)).Add(Q2.Multiply(3)).Add(w.Multiply(-1)), Q1.Multiply(2).Add(Q1P1).Add(Q2.Multiply(-2)).Add(w) });

            // LOOP UNTIL THE SECOND TO LAST POINT
            for (int i = 3; i < m_InputDataPointsCount; i++)
            {
                // The window of three knots shifts along by one, so each interval sees its
                // previous, current and next knots.
                g = h;
                h = ip1;
                ip1 = ip2;
                ip2 = m_IndependentVariables[m_SortedVariableIndices[i]];
                Q0 = Q1;
                Q1 = Q2;
                Q2 = Q3;
                Q3 = m_DependentVariables[m_SortedVariableIndices[i]];

                x2 = Q1.Subtract(Q0);
                zero = x2.Divide(h - g);
                x2 = Q2.Subtract(Q1);
                x2 = x2.Divide(ip1 - h);
                y2 = Q3.Subtract(Q2);
                y2 = y2.Divide(ip2 - ip1);
                w = zero.Add(x2);
                Q1P1 = w.Multiply(0.5 * (ip1 - h));
                x2 = x2.Add(y2);
                w = x2.Multiply(0.5 * (ip1 - h));
                // Adds one coefficient set per interval, in sorted order.
                Coefficients.Add(new List<T> { Q1, Q1P1, Q1.Multiply(-3).Add(Q1P1.Multiply(-2)).Add(Q2.Multiply(3)).Add(w.Multiply(-1)), Q1.Multiply(2).Add(Q1P1).Add(Q2.Multiply(-2)).Add(w) });
            }

            // The last interval has no knot after it, so its end tangent Q2P2 is the one-sided
            // slope of that interval.
            g = h;
            h = ip1;
            ip1 = ip2;
            Q0 = Q1;
            Q1 = Q2;
            Q2 = Q3;

            x2 = Q1.Subtract(Q0);
            zero = x2.Divide(h - g);
            x2 = Q2.Subtract(Q1);
            x2 = x2.Divide(ip1 - h);
            w = zero.Add(x2);
            Q1P2 = w.Multiply(0.5 * (ip1 - h));
            Q2P2 = x2.Multiply(ip1 - h);

            // In total there are m_InputDataPointsCount - 1 coefficient sets.
            Coefficients.Add(new List<T> { Q1, Q1P2, Q1.Multiply(-3).Add(Q1P2.Multiply(-2)).Add(Q2.Multiply(3)).Add(Q2P2.Multiply(-1)), Q1.Multiply(2).Add(Q1P2).Add(Q2.Multiply(-2)).Add(Q2P2) });
        }

        protected override T Interpolate(int index, double relativeIndependentVariable)
        {
            // Evaluates the cubic by Horner-free expansion, for t in [0,1].
            T vec = Coefficients[index][0];
            vec = vec.Add(Coefficients[index][1].Multiply(relativeIndependentVariable));
            vec = vec.Add(Coefficients[index][2].Multiply(relativeIndependentVariable * relativeIndependentVariable));
            vec = vec.Add(Coefficients[index][3].Multiply(relativeIndependentVariable * relativeIndependentVariable * relativeIndependentVariable));
            return vec;
        }

        /// <summary>
        /// Version of the Interpolate() method that allows you to pass a list of variables and returns a list of interpolants
        /// N.B., we are using the continuous derivatives here!
        /// </summary>
        /// <param name="variables">Takes in a list of times to intrepolate</param>
        /// <param name="interpolatedValues">Out: the list of values of the interpolated PCs</param>
        /// <param name="errorMessage">Out: any error message flagged</param>
        /// <param name="clamping">Treatment of variable outside of interval of definition: false = return error; true=return beginning or ending points</param>
        /// <returns>False if there is an error anywhere along the chain of interpolations </returns>
        public bool InterpolateListAlongContinuousDerivative(List<double> variables, out List<T> interpolatedValues, out string errorMessage, bool clamping = false)
        {
            interpolatedValues = new List<T>();
            // Queries are processed in ascending order so that startIndex only moves forward.
            // Results are written back in the caller's order.
            List<int> IDs = Enumerable.Range(0, variables.Count()).ToList();
            IDs.Sort(
                delegate (int i, int j)
                {
                    return variables[i] < variables[j] ? -1 : +1;
                });

            int startIndex = 0;
            // prepopulate this array otherwise it will be empty when we try to set the M.I.E. and M.I.D. value later...
            T[] adhocInterpolatedValues = new T[variables.Count()];

            // need to do this serially because we need startIndex to be updated through each interpolation, and this is much more efficient than starting from zero each time
            foreach (int id in IDs)
            {
                T interpolatedValue;
                // On the first failure, the method returns false and any values computed so far
                // are discarded.
                if (!InterpolateAlongContinuousDerivative(variables[id], ref startIndex, out interpolatedValue, out errorMessage, clamping))
                {
                    return false;
                }

                adhocInterpolatedValues[id] = interpolatedValue;
            }

            interpolatedValues = adhocInterpolatedValues.ToList();
            errorMessage = "";
            return true;
        }

        /// <summary>
        /// Single variable version of InterpolateAlongContinuousDerivative()
        /// </summary>
        /// <param name="variable">Variable at which to interpolate</param>
        /// <param name="interpolatedValue">The result</param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public bool InterpolateAlongContinuousDerivative(double variable, ref int startIndex, out T interpolatedValue, out string errorMessage, bool clamping = false)
        {
            interpolatedValue = default(T);
            errorMessage = "";

            // Values below the knot at startIndex are treated as out of range, even if they lie
            // above the first knot overall.
            if (variable < m_IndependentVariables[m_SortedVariableIndices[startIndex]] || variable > m_IndependentVariables[m_SortedVariableIndices[(m_InputDataPointsCount - 1)]])
            {
                if (clamping)
                {
                    if (variable < m_IndependentVariables[m_SortedVariableIndices[startIndex]])
                    {
                        variable = m_IndependentVariables[m_SortedVariableIndices[startIndex]];
                    }
                    else
                    {
                        variable = m_IndependentVariables[m_SortedVariableIndices[(m_InputDataPointsCount - 1)]];
                    }
                }
                else
                {
                    errorMessage = String.Format(String.Format("Input variable {0} does not lie within the range of acceptable values for interpolation: [{1},{2}]", variable, m_IndependentVariables[m_SortedVariableIndices[0]], m_IndependentVariables[m_SortedVariableIndices[(m_InputDataPointsCount - 1)]]));
                    return false;
                }
            }

            // The loop stops before the last interval. A value not found here falls through to the
            // last interval below.
            for (int i = startIndex; i < m_InputDataPointsCount - 2; i++)
            {
                if (m_IndependentVariables[m_SortedVariableIndices[i]] <= variable && variable <= m_IndependentVariables[m_SortedVariableIndices[i + 1]])
                {
                    startIndex = i;
                    interpolatedValue = InterpolateAlongContinuousDerivative(i, ((variable - m_IndependentVariables[m_SortedVariableIndices[i]]) / (m_IndependentVariables[m_SortedVariableIndices[i + 1]] - m_IndependentVariables[m_SortedVariableIndices[i]])));
                    return true;
                }
            }

            startIndex = m_InputDataPointsCount - 2;
            interpolatedValue = InterpolateAlongContinuousDerivative(startIndex, ((variable - m_IndependentVariables[m_SortedVariableIndices[startIndex]]) / (m_IndependentVariables[m_SortedVariableIndices[startIndex + 1]] - m_IndependentVariables[m_SortedVariableIndices[startIndex]])));
            return true;
        }


        private T InterpolateAlongContinuousDerivative(int index, double relativeIndependentVariable)
        {
            T vec = Coefficients[index][1];
            // This is the derivative of the cubic, c1 + 2 c2 t + 3 c3 t^2, taken with respect to t
            // in [0,1] rather than the original variable.
            vec = vec.Add(Coefficients[index][2].Multiply(relativeIndependentVariable).Multiply(2));
            vec = vec.Add(Coefficients[index][3].Multiply(relativeIndependentVariable * relativeIndependentVariable).Multiply(3));
            return vec;
        }
    }

    /// <summary>
    /// Base for interpolants over scalar knots. Knot order is handled through sorted indices, so
    /// the inputs may be given in any order.
    /// </summary>
    public abstract class Interpolant<T>
    {
        /// <summary>
        /// Start of input range
        /// </summary>
        public double InputRangeStart { get; }
        /// <summary>
        /// End of input range
        /// </summary>
        public double InputRangeEnd { get; }

        /// <summary>
        /// The independent variables (time, for us) over which our dependent variables (point cloud point, for us) are defined
        /// </summary>
        protected List<double> m_IndependentVariables;

        /// <summary>
        /// The dependent variables (point clouds, for us) over which the dependent variables are defined
        /// </summary>
        protected List<T> m_DependentVariables;

        /// <summary>
        /// Indices of independent variables sorted in ascending order
        /// </summary>
        protected List<int> m_SortedVariableIndices;

        /// <summary>
        /// Number of input PCs
        /// </summary>
        protected int m_InputDataPointsCount;

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="dependentVariables">Dependent variables (FILE NAMES of input PCs, for us)</param>
        /// <param name="independentVariables">Independent variable (TRAJECTORY POINT, for us)</param>
        public Interpolant(List<double> independentVariables, List<T> dependentVariables)
        {
            // The checks run in this order: null or empty, then unequal counts, then fewer than
            // two points.
            if (independentVariables == null || independentVariables.Count == 0)
            {
                throw new ArgumentException("Cannot construct interpolant with no independent variables");
            }

            if (dependentVariables == null || dependentVariables.Count == 0)
            {
                throw new ArgumentException("Cannot construct interpolant with no dependent variables");
            }

            if (dependentVariables.Count != independentVariables.Count)
            {
                throw new ArgumentException(String.Format("Cannot construct interpolant with unequal number of dependent and independent variables ({0} and {1} were provided, respectively)", dependentVariables.Count, independentVariables.Count));
            }

            if (dependentVariables.Count < 2 || independentVariables.Count < 2)
            {
                throw new ArgumentException(String.Format("Cannot construct interpolant less than two input data points ({0} was provided)", dependentVariables.Count));
            }

            m_InputDataPointsCount = dependentVariables.Count;
            // The lists are stored by reference. Changing them afterwards changes the interpolant
            // without re-sorting it.
            m_DependentVariables = dependentVariables;
            m_IndependentVariables = independentVariables;
            m_SortedVariableIndices = Enumerable.Range(0, m_InputDataPointsCount).ToList();

            // sort with respect to input vals
            m_SortedVariableIndices.Sort(
                delegate (int i, int j)
                {
                    // The comparison never returns 0. Equal knot values also give a zero-width
                    // interval, which makes the relative position a division by zero.
                    return m_IndependentVariables[i] < m_IndependentVariables[j] ? -1 : +1;
                });

            InputRangeStart = m_IndependentVariables[m_SortedVariableIndices[0]];
            InputRangeEnd = m_IndependentVariables[m_SortedVariableIndices[(m_InputDataPointsCount - 1)]];
        }

        /// <summary>
        /// Interpolates within the interval that starts at the knot in sorted position index.
        /// </summary>
        protected virtual T Interpolate(int index, double independentVariable)
        {
            throw new NotImplementedException("Tried to use Interpolate method without implementing.");
        }

        /// <summary>
        /// Version of the Interpolate() method that allows you to pass a list of variables and returns a list of interpolants
        /// </summary>
        /// <param name="variables">Takes in a list of times to intrepolate</param>
        /// <param name="interpolatedValues">Out: the list of values of the interpolated PCs</param>
        /// <param name="errorMessage">Out: any error message flagged</param>
        /// <param name="clamping">Treatment of variable outside of interval of definition: false = return error; true=return beginning or ending points</param>
        /// <returns>False if there is an error anywhere along the chain of interpolations </returns>
        public bool InterpolateList(List<double> variables, out List<T> interpolatedValues, out string errorMessage, bool clamping = false)
        {
            interpolatedValues = new List<T>();
            List<int> IDs = Enumerable.Range(0, variables.Count()).ToList();
            IDs.Sort(
                delegate (int i, int j)
                {
                    return variables[i] < variables[j] ? -1 : +1;
                });

            // startIndex carries over between queries. Because the queries are sorted ascending,
            // each search resumes where the last one stopped.
            int startIndex = 0;
            // prepopulate this array otherwise it will be empty when we try to set the M.I.E. and M.I.D. value later...
            T[] adhocInterpolatedValues = new T[variables.Count()];

            // need to do this serially because we need startIndex to be updated through each interpolation, and this is much more efficient than starting from zero each time
            foreach (int id in IDs)
            {
                T interpolatedValue;
                if (!Interpolate(variables[id], ref startIndex, out interpolatedValue, out errorMessage, clamping))
                {
                    return false;
                }

                adhocInterpolatedValues[id] = interpolatedValue;
            }

            interpolatedValues = adhocInterpolatedValues.ToList();
            errorMessage = "";
            return true;
        }

        /// <summary>
        /// Single variable version of Interpolate(), use this version for far-reaching interpolations
        /// </summary>
        /// <param name="variable">Variable at which to interpolate</param>
        /// <param name="interpolatedValue">The result</param>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public bool Interpolate(double variable, ref int startIndex, out T interpolatedValue, out string errorMessage, bool clamping = false)
        {
            interpolatedValue = default(T);
            errorMessage = "";

            // A value outside the range is either clamped to the end knot or rejected, depending
            // on clamping.
            if (variable < m_IndependentVariables[m_SortedVariableIndices[startIndex]] || variable > m_IndependentVariables[m_SortedVariableIndices[(m_InputDataPointsCount - 1)]])
            {
                if (clamping)
                {
                    if (variable < m_IndependentVariables[m_SortedVariableIndices[startIndex]])
                    {
                        variable = m_IndependentVariables[m_SortedVariableIndices[startIndex]];
                    }
                    else
                    {
                        variable = m_IndependentVariables[m_SortedVariableIndices[(m_InputDataPointsCount - 1)]];
                    }
                }
                else
                {
                    errorMessage = String.Format(String.Format("Input variable {0} does not lie within the range of acceptable values for interpolation: [{1},{2}]", variable, m_IndependentVariables[m_SortedVariableIndices[0]], m_IndependentVariables[m_SortedVariableIndices[(m_InputDataPointsCount - 1)]]));
                    return false;
                }
            }

            // For knots 0, 1, 2 and 3 and a value of 2.5, the loop checks intervals 0 and 1 and
            // finds no match. The fallback then uses interval 2 with t = 0.5.
            for (int i = startIndex; i < m_InputDataPointsCount - 2; i++)
            {
                if (m_IndependentVariables[m_SortedVariableIndices[i]] <= variable && variable <= m_IndependentVariables[m_SortedVariableIndices[i + 1]])
                {
                    startIndex = i;
                    // t is the fraction of the way through the interval. For knots 2 and 4 and a
                    // value of 3, t is 0.5.
                    interpolatedValue = Interpolate(i, ((variable - m_IndependentVariables[m_SortedVariableIndices[i]]) / (m_IndependentVariables[m_SortedVariableIndices[i + 1]] - m_IndependentVariables[m_SortedVariableIndices[i]])));
                    return true;
                }
            }

            // The last interval is used for anything the loop did not place, including a value
            // equal to the final knot.
            startIndex = m_InputDataPointsCount - 2;
            interpolatedValue = Interpolate(startIndex, ((variable - m_IndependentVariables[m_SortedVariableIndices[startIndex]]) / (m_IndependentVariables[m_SortedVariableIndices[startIndex + 1]] - m_IndependentVariables[m_SortedVariableIndices[startIndex]])));
            return true;
        }
    }


    public class LinearScalarInterpolant : Interpolant<double>
    {
        public LinearScalarInterpolant(List<double> independentVariables, List<double> dependentVariables)
            : base(independentVariables, dependentVariables)
        { }

        protected override double Interpolate(int index, double relativeIndependentVariable)
        {
            // This blends the neighbouring values by t. For values 10 and 20 and t = 0.25, it
            // gives 12.5.
            return (1 - relativeIndependentVariable) * m_DependentVariables[m_SortedVariableIndices[index]] + relativeIndependentVariable * m_DependentVariables[m_SortedVariableIndices[index + 1]];
        }
    }
}
