/*
 * Reads an embedded manifest resource as text. Any failure, including an unknown resource name, is
 * written to debug output and yields null.
 */
#region USING

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

#endregion

namespace rallavio.utils
{
	public static class resource
	{
		public static string getTextFile(string sName_, Assembly assembly_)
		{
			string sFile = null;
			try
			{
				using (var stream = assembly_.GetManifestResourceStream(sName_))
				using (var reader = new StreamReader(stream))
					sFile = reader.ReadToEnd();
			}
			catch (Exception e)
			{
				Debug.WriteLine("Error loading {0}: {1}", sName_, e);
			}
			return sFile;
		}
	}
}
