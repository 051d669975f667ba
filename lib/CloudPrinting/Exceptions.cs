/*
 * These are the exceptions thrown by the settings check, the print cycle and the command-line
 * patch, each keeping its details in read-only properties. The print failures share
 * PrintException, so a handler can read FileName from any of them.
 */
using System;

namespace Cortado.CloudPrinting
{
	#region Not Configured

	public enum NotConfiguredType
	{
		ServerName,
		UserName,
		UserPassword
	}

	public class NotConfiguredException : Exception
	{
		/// <summary>
		/// The message names the enum member, for example "The setting 'UserPassword' is empty."
		/// </summary>
		public NotConfiguredException(NotConfiguredType type)
			: base(string.Format("The setting '{0}' is empty.", type))
		{
			Type = type;
		}

		public NotConfiguredType Type { get; private set; }
	}

	#endregion

	#region Printing

	public class DefaultPrinterNotFoundException : Exception
	{
		/// <summary>
		/// This is thrown when the account's printer list is empty, both by GetFirstPrinter and by
		/// the print cycle.
		/// </summary>
		public DefaultPrinterNotFoundException()
			: base("No cloud printer is set up for this account.")
		{
		}
	}

	public class PrinterCommunicationException : Exception
	{
		/// <summary>
		/// innerException must not be null, because its message is read while this message is
		/// built.
		/// </summary>
		public PrinterCommunicationException(string printerName, Exception innerException)
			: base(string.Format("Printer '{0}' cannot be reached: {1}", printerName, innerException.Message), innerException)
		{
			PrinterName = printerName;
		}

		public string PrinterName { get; private set; }
	}

	/// <summary>
	/// Base of the print failures that name the file they failed on.
	/// </summary>
	public class PrintException : Exception
	{
		public PrintException(string fileName, string message)
			: base(message)
		{
			FileName = fileName;
		}

		public string FileName { get; private set; }
	}

	public class TPViewDllPrintException : PrintException
	{
		public TPViewDllPrintException(string fileName, string message) : base(fileName, message) { }
	}

	/// <summary>
	/// The controller throws this when lp ends with a non-zero exit code.
	/// </summary>
	public class MacCorePrintingPrintException : PrintException
	{
		public MacCorePrintingPrintException(string fileName, string message) : base(fileName, message) { }
	}

	public class ServerPrintException : PrintException
	{
		public ServerPrintException(string fileName, string message) : base(fileName, message) { }
	}

	#endregion

	#region Command Line

	public class ValueEmptyForPatchKeyException : Exception
	{
		/// <summary>
		/// This constructor leaves PatchKeyName and SetupFilePath null.
		/// </summary>
		public ValueEmptyForPatchKeyException(string message)
			: base(message)
		{
		}

		public ValueEmptyForPatchKeyException(string message, string patchKeyName, string setupFilePath)
			: base(message)
		{
			PatchKeyName = patchKeyName;
			SetupFilePath = setupFilePath;
		}

		public string PatchKeyName { get; private set; }

		public string SetupFilePath { get; private set; }
	}

	public class ValueForCmdLineArgMissingException : Exception
	{
		/// <summary>
		/// ProcessArgs throws this when /Patch is the last argument.
		/// </summary>
		public ValueForCmdLineArgMissingException(string message, string argName)
			: base(message)
		{
			ArgName = argName;
		}

		public string ArgName { get; private set; }
	}

	#endregion
}
