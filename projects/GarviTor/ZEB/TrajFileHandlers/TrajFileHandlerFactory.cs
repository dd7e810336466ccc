/*
 * Picks a handler by probing the file. The GS check runs first, so a file that passes both checks
 * gets the GS handler, and null means neither matched.
 */
namespace GarviTor.ZEB.TrajFileHandlers
{
	public static class TrajFileHandlerFactory
	{
		#region Instance Methods

		public static ITrajFileHandler CreateTrajFileHandler(string inputFile)
		{
			if(GsTrajFileHandler.IsAValidTrajectoryFile(inputFile))
			{
				return new GsTrajFileHandler();
			}

			if(TxtFileHandler.IsAValidTrajectoryFile(inputFile))
			{
				return new TxtFileHandler();
			}

			return null;
		}

		#endregion
	}
}
