using System.IO;
using DalroTo.Common;

namespace Cortado
{
	public static class StringUtils
	{
		static BaseLogger logger = new BaseLogger("JalvaNia", "StringUtils");

		#region Public Methods

		/// <summary>
		/// The file's name without its folder.
		/// </summary>
		public static string CleanFilename(string path)
		{
			logger.Trace("CleanFilename...");
			return Path.GetFileName(path);
		}

		#endregion
	}
}
