/*
 * Transforms a trajectory text file line by line. It validates the input, checks the output path,
 * copies the first input line as-is, then parses, transforms and writes each line after the header
 * block. Virtual hooks let subclasses replace validation, the header count and point parsing.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using GarviTor.Maths.Quaternions;
using GarviTor.Revo.DataProcessing;
using MathNet.Numerics.LinearAlgebra;

namespace GarviTor.ZEB.TrajFileHandlers
{
	public class TxtFileHandler : ITrajFileHandler
	{
		#region Static Members

		public static bool IsAValidTrajectoryFile(string inputFilePath)
		{
			string validationMessage;
			return new TxtFileHandler().IsAValidTrajectoryFile(inputFilePath, out validationMessage);
		}

		#endregion
		#region Instance Methods

		public bool ReadTransformAndWriteTrajectory(string inputFilePath, string outputFilePath, Matrix<double> transformationMatrix, out string errorMessage)
		{
			// One quaternion, derived from the inverted matrix, is shared by every point, and the
			// uninverted matrix is passed alongside it.
			var tranformationQ = QuaternionConversions.QuaternionFrom4x4TransformationMatrix(transformationMatrix.Inverse());

			if(!IsAValidTrajectoryFile(inputFilePath, out errorMessage))
			{
				return false;
			}

			if(!RevoTrajectoryPoint.ValidateTrajectoryOutputPath(outputFilePath, out errorMessage))
			{
				return false;
			}

			try
			{
				using(var fileWriter = File.CreateText(outputFilePath))
				{
					var fileLines = File.ReadLines(inputFilePath);
					// Only the first line is copied verbatim. With a header count above one, the
					// other header lines are left out of the output.
					fileWriter.WriteLine(fileLines.First());

					// Indices are zero-based and count only data lines; with two header lines, the
					// third file line gets index 0.
					var pointIndex = 0;
					foreach(var inputFileLine in fileLines.Skip(GetNumberOfHeaderLines()))
					{
						ReadTransformAndWritePoint(inputFileLine, pointIndex++, transformationMatrix, tranformationQ, fileWriter);
					}
				}
				return true;
			}
			catch(Exception ex)
			{
				// Read, write and parse failures all end here, and the output file may already be
				// partly written.
				errorMessage = $"Revo trajectory file error ({ex.Message})";
				return false;
			}
		}

		protected virtual bool IsAValidTrajectoryFile(string inputFilePath, out string errorMessage)
		{
			return RevoTrajectoryPoint.IsAValidTrajectoryFile(inputFilePath, out errorMessage);
		}
		protected virtual int GetNumberOfHeaderLines()
		{
			return RevoTrajectoryPoint.NumberOfHeaderLines;
		}

		protected virtual void ReadTransformAndWritePoint(string inputFileLine, int pointIndex, Matrix<double> transformationMatrix,
														  Quaternion tranformationQ, StreamWriter fileWriter)
		{
			var point = new RevoTrajectoryPoint(inputFileLine, pointIndex);
			fileWriter.WriteLine(point.TransformPoint(transformationMatrix, tranformationQ).AsFileLine());
		}

		#endregion
	}
}
