/*
 * Contract for reading a trajectory, applying a transformation matrix, and writing the result.
 */
using MathNet.Numerics.LinearAlgebra;

namespace GarviTor.ZEB.TrajFileHandlers
{
	public interface ITrajFileHandler
	{
		bool ReadTransformAndWriteTrajectory(string inputFilePath, string outputFilePath, Matrix<double> transformationMatrix, out string errorMessage);
	}
}
