using NLog;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Jalvorio.Net.SimpleConfig;

/// <summary>
/// A static class to read json files and deserialize the contained data into the given type.
/// Has built in protection to retry once on I/O errors, to fall back to the backup file and to delete corrupted/empty
/// files before bailing out. Throws exceptions when reading fails completely.
/// </summary>
public static class JsonReader<T> where T : class
{
  private const string BackupExtension = ".bak";
  private static readonly ILogger s_Logger = LogManager.GetCurrentClassLogger();

  public static T Read(string fileName)
  {
    try
    {
      // The first read passes throwOnException so that JSON and I/O errors reach the handlers
      // below. A null result (missing, or deleted because it held only null) goes straight to the
      // backup file.
      var result = ReadInternal(fileName, true);
      return result ?? ReadInternal(fileName + BackupExtension);
    }
    catch(JsonException)
    {
      // ReadInternal has already deleted the unreadable main file, so the next Read finds only the
      // backup. This backup read never throws JsonException or IOException and gives null when it
      // is bad too.
      return ReadInternal(fileName + BackupExtension);
    }
    catch(IOException e)
    {
      s_Logger.Warn($"JsonReader.Read: IOException {e.Message}, retrying read in 300ms");
      Thread.Sleep(300);
      // A second IOException is not thrown here: both reads then return null, and Read returns
      // null to the caller.
      return ReadInternal(fileName) ?? ReadInternal(fileName + BackupExtension);
    }
  }

  /// <summary>
  /// If this method returns <code>null</code> then file was not found, it was empty or it could not be read.
  /// </summary>
  private static T ReadInternal(string fileName, bool throwOnException = false)
  {
    // A missing file is neither logged nor deleted.
    if(!File.Exists(fileName)) return null;

    try
    {
      var dataText = File.ReadAllText(fileName);
      var data = JsonSerializer.Deserialize<T>(dataText);
      // A document holding only JSON null deserializes to null and is handled like an empty file
      // below. Empty text throws JsonException instead.
      if(data != null)
      {
        return data;
      }
    }
    catch(JsonException e)
    {
      s_Logger.Error(e, $"JsonReader.ReadInternal: {fileName}, {e.GetType()}, {e.Message}");
      DeleteFile(fileName);
      if(throwOnException)
      {
        throw;
      }
    }
    catch(IOException)
    {
      // An I/O error leaves the file in place. Only content that cannot be used gets deleted.
      if(throwOnException)
      {
        throw;
      }
      return null;
    }

    s_Logger.Debug("JsonReader.ReadInternal " + fileName + ": empyt");
    DeleteFile(fileName);
    return null;
  }

	/// <summary>
	/// A static method to delete a corrupted json file to so it does not impact the next data read operation.
	/// </summary>
	private static void DeleteFile(string fileName)
	{
		try
		{
			// File.Delete does nothing for a missing path. Any failure is only logged, so reading
			// carries on.
			File.Delete(fileName);
      s_Logger.Warn("JsonReader.DeleteFile " + fileName);
    }
    catch(Exception e)
    {
      s_Logger.Error(e, "JsonReader.DeleteFile failed to delete file: " + e.Message);
    }
  }
}
