/*
 * Copies newer executables and libraries from a source folder into the running program's folder on
 * a background task and reports whether any file was picked. Leftover files ending in ~ are
 * deleted first. Source .exe and .dll files are then chosen when they are missing from the target
 * or have a newer UTC write time there. If overwriting fails, the target is renamed with a ~
 * suffix and the copy is retried.
 */
#region USING

using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

#endregion

namespace rallavio.utils
{
	public class Updater
	{
		public string SourceDir { get; set; }

		public Version Version
		{
			get { return Assembly.GetEntryAssembly().GetName().Version; }
		}

		public Task<bool> update()
		{
			return Task.Factory.StartNew(
				() =>
				{
					bool bUpdated = false;

					var sTgtDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
					var sSrcDir = SourceDir;
					if (!Path.IsPathRooted(sSrcDir))
						sSrcDir = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), SourceDir);

					try
					{
						var que_tgt_dll = Directory.EnumerateFiles(sTgtDir, "*.exe~").Concat(Directory.EnumerateFiles(sTgtDir, "*.dll~"));
						foreach (var sFile in que_tgt_dll)
							try
							{
								File.Delete(sFile);
							}
							catch
							{
								;
							}

						// A missing source folder yields no candidates, so the result is false.
						var que_src_dll = Directory.Exists(sSrcDir) ? Directory.EnumerateFiles(sSrcDir, "*.exe").Concat(Directory.EnumerateFiles(sSrcDir, "*.dll")).Select(f => new FileInfo(f)) : new FileInfo[] { };

						var dicTgtFiles = Directory.EnumerateFiles(sTgtDir, "*.exe").Concat(Directory.EnumerateFiles(sTgtDir, "*.dll")).Select(f => new FileInfo(f)).ToDictionary(f => f.Name);

						var que_update = que_src_dll.Where(f => !dicTgtFiles.ContainsKey(f.Name) || dicTgtFiles[f.Name].LastWriteTimeUtc < f.LastWriteTimeUtc).Select(f => Tuple.Create(f, dicTgtFiles.tryGetValue(f.Name)));

						foreach (var i in que_update)
						{
							// This flag is set before copying, so the result is true even when
							// every copy fails.
							bUpdated = true;
							var sTgtFile = i.Item2 != null ? i.Item2.FullName : Path.Combine(sTgtDir, i.Item1.Name);
							try
							{
								File.Copy(i.Item1.FullName, sTgtFile, true);
							}
							catch
							{
								try
								{
									File.Move(sTgtFile, sTgtFile + "~");
									File.Copy(i.Item1.FullName, sTgtFile);
								}
								catch
								{
									;
								}
							}
						}
					}
					catch
					{
						;
					}

					// Errors anywhere above are swallowed, so the task never faults.
					return bUpdated;
				});
		}
	}
}
