/*
 * Serializes an object to a uniquely named temp file beside the target, then swaps that file into
 * place, keeping the previous target as a .bak copy when one exists. A static semaphore, one per
 * closed type T, lets only one write of that type run at a time. The swap is tried up to three
 * times, 300 ms apart, and only the last try throws. The temp file is removed in the finally block
 * before the semaphore is released.
 */
using NLog;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvorio.Net.SimpleConfig;

/// <summary>
/// A static class to convert and serialize objects into json files. Has built in protection
/// to always re-serialize if a file is already there to ensure all data is stored in valid and complete files.
/// Throws exceptions when writing fails completely.
/// </summary>
public static class JsonWriter<T> where T : class
{
  private const string TempExtension = ".tmp";
  private const string BackupExtension = ".bak";

  private static readonly SemaphoreSlim s_Guard = new(1, 1);
  private static readonly ILogger s_Logger = LogManager.GetCurrentClassLogger();

  public static async Task WriteAsync(T item, string fileName)
  {
    // The "N" GUID format adds 32 hex digits without hyphens, so concurrent writers never share a
    // temp name, e.g. "app.json.tmp.<32 hex digits>".
    var tempFile = fileName + TempExtension + "." + Guid.NewGuid().ToString("N");

    // Awaited before the try, so the finally block only releases a semaphore that was actually
    // acquired.
    await s_Guard.WaitAsync();
    try
    {
      // WriteInternalAsync returns true or throws; a serialization failure skips the swap and
      // still reaches the cleanup below.
      if(await WriteInternalAsync(item, tempFile))
      {
        if(!ReplaceFile(tempFile, fileName))
        {
          await Task.Delay(300);
          if(!ReplaceFile(tempFile, fileName))
          {
            await Task.Delay(300);
            ReplaceFile(tempFile, fileName, true);
          }
        }
      }
    }
    finally
    {
      // Cleanup errors are only logged, so the semaphore release that follows always runs.
      try
      {
        if(File.Exists(tempFile))
        {
          File.Delete(tempFile);
        }
      }
      catch(Exception e)
      {
        s_Logger.Warn(e, $"JsonWriter: Failed to clean up temp file {tempFile}, {e.Message}");
      }

      s_Guard.Release();
    }
  }

  /// <summary>
  /// Returns false on failure unless throwException is set. An existing destination is swapped with
  /// File.Replace, which moves its old content to the .bak file. A missing destination is moved
  /// into place instead.
  /// </summary>
  private static bool ReplaceFile(string tempFile, string destinationName, bool throwException = false)
  {
    try
    {
      if(File.Exists(destinationName))
      {
        File.Replace(tempFile, destinationName, destinationName + BackupExtension);
        return true;
      }
    }
    catch(IOException e)
    {
      s_Logger.Error(e, "JsonWriter: Can't replace " + destinationName + ", " + e.Message);
      if(throwException)
      {
        throw;
      }
      // A failed Replace returns without trying the Move path below.
      return false;
    }
    catch(UnauthorizedAccessException e)
    {
      s_Logger.Error(e, "JsonWriter: Can't replace " + destinationName + ", " + e.Message);
      if(throwException)
      {
        throw;
      }
      return false;
    }

    try
    {
      // This overload throws if the destination has appeared meanwhile; the caller then retries,
      // which takes the Replace path.
      File.Move(tempFile, destinationName);
      return true;
    }
    catch(Exception e)
    {
      s_Logger.Error(e, $"JsonWriter: Can't move {tempFile} to {destinationName}, {e.Message}");
      if(throwException)
      {
        throw;
      }
    }

    return false;
  }

  private static void TryRemove(string fileName)
  {
    s_Logger.Warn("JsonWriter.WriteInternal " + fileName + " already exists, trying to remove");
    File.Delete(fileName);  // will throw exception if this fails
  }

	private static async Task<bool> WriteInternalAsync(T item, string fileName)
	{
    if(File.Exists(fileName))
    {
      TryRemove(fileName);
    }

    JsonSerializerOptions options = new() { WriteIndented = true };
    // Disposing the stream at method exit flushes and closes it before ReplaceFile touches the
    // file.
    await using FileStream fs = File.Create(fileName);
    await JsonSerializer.SerializeAsync(fs, item, options);
    return true;
  }
}
