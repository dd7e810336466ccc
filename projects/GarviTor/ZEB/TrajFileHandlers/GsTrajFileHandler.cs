/*
 * Reuses the inherited read-transform-write loop for GS trajectory files, using
 * GSTrajTrajectoryPoint for validation and for parsing each line. The header line count is not
 * overridden, so it still comes from RevoTrajectoryPoint.NumberOfHeaderLines.
 */
using System.IO;
using System.Numerics;
using GarviTor.Revo.DataProcessing;
using MathNet.Numerics.LinearAlgebra;

namespace GarviTor.ZEB.TrajFileHandlers
{
	public class GsTrajFileHandler : TxtFileHandler
	{
		#region Static Members

		public static bool IsAValidTrajectoryFile(string inputFilePath)
		{
			string validationMessage;
			// The validation message is discarded because callers such as the factory only need a
			// yes/no answer.
			return new GsTrajFileHandler().IsAValidTrajectoryFile(inputFilePath, out validationMessage);
		}

		#endregion
		#region Instance Methods

		protected override bool IsAValidTrajectoryFile(string inputFilePath, out string errorMessage)
		{
			return GSTrajTrajectoryPoint.IsAValidTrajectoryFile(inputFilePath, out errorMessage);
		}

		protected override void ReadTransformAndWritePoint(string inputFileLine, int pointIndex, Matrix<double> transformationMatrix,
														   Quaternion tranformationQ, StreamWriter fileWriter)
		{
			var point = new GSTrajTrajectoryPoint(inputFileLine, pointIndex);
			fileWriter.WriteLine(point.TransformPoint(transformationMatrix, tranformationQ).AsFileLine());
		}

		#endregion
	}
}
