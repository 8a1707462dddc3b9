using System;

namespace EvveVex.VeeamPlugin
{
	/// <summary>
	/// A storage operation failed; the message goes to the host as the plugin's error.
	/// </summary>
	internal sealed class CStorageException : Exception
	{
		/// <summary>
		/// The message is kept as given, so server text with braces is safe here.
		/// </summary>
		public CStorageException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// CheckResult builds the format from server text, which may itself hold braces; such a
		/// format is kept as given, followed by the arguments.
		/// </summary>
		public CStorageException(string format, params object[] args)
			: base(Format(format, args))
		{
		}

		private static string Format(string format, object[] args)
		{
			try
			{
				return String.Format(format, args);
			}
			catch (FormatException)
			{
				return format + " (" + String.Join(", ", args) + ")";
			}
		}
	}
}
