/*
 * Wraps basic file and directory operations so that every failure is caught, logged through
 * Logger.Default and returned as null or false instead of thrown. Reads return the whole text.
 * Writes go through one private StreamWriter helper that either appends or overwrites, and
 * CreateOrOverwriteFile runs a create-if-missing step before an overwrite.
 */
using System;
using System.IO;
using Agent.Log;

namespace Agent.Common
{
	public static class FileAPI
	{
		/// <summary>
		/// Returns the whole file text, or null when the read throws, so callers must check for
		/// null rather than catch an exception.
		/// </summary>
		public static String GetFileAsString(String fileName)
		{
			String fileString = null;

			try
			{
				Logger.Default.InfoFormat("READING file '{0}'...", fileName);
				fileString = File.ReadAllText(fileName);
			}
			catch(Exception e)
			{
				Logger.Default.ErrorFormat("Error while reading file '{0}' : {1}", fileName, e);
			}

			return fileString;
		}

		/// <summary>
		/// Returns true both when the file is newly created and when it already exists, and only a
		/// failed create gives false. An existing file is left untouched, with a warning logged.
		/// </summary>
		public static bool CreateFile(String fileName)
		{
			bool success = true;
			if(!File.Exists(fileName))
			{				
				try
				{				
					// Disposing the FileStream at once closes the new empty file, so later writers
					// can open it.
					using(File.Create(fileName))
					{
						Logger.Default.InfoFormat("CREATED file '{0}'", fileName);
					}
				}
				catch(Exception e)
				{
					Logger.Default.ErrorFormat("Error while creating file '{0}' : {1}", fileName, e);
					success = false;
				}
			}
			else
			{
				Logger.Default.WarnFormat("Trying to create existing file '{0}' !!", fileName);
			}

			return success;
		}

		/// <summary>
		/// StreamWriter creates a missing file in both modes. With appendFlag true the content goes
		/// to the end of the file, and with false the file is truncated first.
		/// </summary>
		private static bool WriteFile(String fileName, String content, bool appendFlag)
		{
			bool success = true;
			
			try
			{
				using(StreamWriter sw = new StreamWriter(fileName, appendFlag))
				{
					sw.Write(content);
				}
				Logger.Default.InfoFormat("UPDATED file '{0}'", fileName);
			}
			catch(Exception e)
			{
				Logger.Default.ErrorFormat("Error while writing file '{0}' : {1}", fileName, e);
				success = false;
			}

			return success;
		}

		public static bool AppendFile(String fileName, String content)
		{
			return WriteFile(fileName, content, true);
		}

		public static bool OverwriteFile(String fileName, String content)
		{
			return WriteFile(fileName, content, false);
		}

		/// <summary>
		/// The result of CreateFile is ignored, so only the write decides the returned value.
		/// </summary>
		public static bool CreateOrOverwriteFile(String fileName, String content)
		{
			CreateFile(fileName);
			return WriteFile(fileName, content, false);
		}

		/// <summary>
		/// File.Delete does not throw for a missing file, so deleting an absent file still logs
		/// success and returns true.
		/// </summary>
		public static bool DeleteFile(String fileName)
		{
			bool success = true;
			
			try
			{
				File.Delete(fileName);
				Logger.Default.InfoFormat("DELETED file '{0}'", fileName);
			}
			catch(Exception e)
			{
				Logger.Default.ErrorFormat("Error while deleting file '{0}' : {1}", fileName, e);
				success = false;
			}
			
			return success;
		}

		public static bool  DeleteDirectory(String dirName)
		{
			bool result = true;
			
			try
			{
				// The true flag also removes every file and subdirectory inside dirName.
				Directory.Delete(dirName, true);
				Logger.Default.InfoFormat("DELETED directory '{0}'", dirName);
			}
			catch(Exception e)
			{
				Logger.Default.ErrorFormat("Error while deleting directory '{0}' : {1}", dirName, e);
				result = false;
			}
			
			return result;
		}
	}
}
