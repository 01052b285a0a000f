/*
 * Makes sure a folder exists and has NTFS compression on, calling the WMI Win32_Directory Compress
 * method when the compressed attribute is missing. Each path is recorded after the attempt, so
 * later calls for it return at once, even if compression failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Monitors.DAL;

using log4net;
using System.Management;

namespace PrileRix.Windows
{
	public class StorageHelper
	{
        private static ILog log = LogManager.GetLogger(typeof(StorageHelper));
		/// <summary>
		/// Entries are never removed, so each path is handled once per process.
		/// </summary>
		private static List<string> _CompressedFoldersChecked = new List<string>();

		public static void SetFolderCompression(string path)
		{
			if (_CompressedFoldersChecked.Contains(path))
			{
				return;
			}

			try
			{
				var directory = new DirectoryInfo(path);

				if (!directory.Exists)
				{
					directory.Create();
					// Reloads cached attributes so the check below reads the new folder's state.
					directory.Refresh();
				}

				// Set profiler folder to be compressed
				if ((directory.Attributes & FileAttributes.Compressed) != FileAttributes.Compressed)
				{
					log.Debug("#APM Set profiles folder to be compressed");

					// WMI object paths need backslashes doubled inside the quoted key, so C:\data
					// becomes C:\\data.
					var convertedPath = path.Replace("\\", "\\\\");
					var compressedInfo = new DirectoryInfo(convertedPath);

					if ((compressedInfo.Attributes & FileAttributes.Compressed) != FileAttributes.Compressed)
					{
						using (var managementObject = new ManagementObject(@"Win32_Directory.Name=""" + convertedPath + @""""))
						{
							log.Info("Setting folder to be compressed " + path);
							// Only a ReturnValue of 0 means success; other codes are logged, not
							// thrown.
							uint returnValue = (uint) managementObject.InvokeMethod("Compress", null, null).Properties["ReturnValue"].Value;
							if (returnValue != 0)
							{
								log.Error("#APM Error setting file compression for " + path + ", Compress returned " + returnValue);
							}
						}
					}
				}
				else
				{
					log.Debug("#APM Profiles folder is already set to be compressed");
				}
			}
			catch (Exception ex)
			{
				// Errors are only logged, and the path is still recorded below.
				log.Error("#APM Error setting file compression for " + path, ex);
			}

			if (!_CompressedFoldersChecked.Contains(path))
			{
				_CompressedFoldersChecked.Add(path);
			}
		}
	}
}
