/*
 * Stores settings objects as JSON files in a "settings" folder inside the configured work folder,
 * with one fixed file per supported type. Every public method that touches a single file first
 * gets its path from GetOptionsFilePath, which creates the folder if it is missing and picks the
 * file name from the generic type. A failure at any step is logged and returned as the Exception
 * side of a Result. Reading a missing file gives default(TSource) instead of an error, and writing
 * replaces the whole file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using FensaTra.SDK.Common.Exceptions;
using FensaTra.SDK.Modules.RemoteSettings;
using FensaTra.SDK.Setup;
using torrelioSmart.DesignPatterns.Results;

namespace FensaTra.SDK.Services;

internal class SettingsFileService
{
  /// <summary>
  /// Success(false) means the path was found but no file is there. A failure means the folder could
  /// not be created or TSource has no file name mapped to it. Finding the path also creates the
  /// settings folder.
  /// </summary>
  public virtual Result<Exception, bool> VerifyExistsFile<TSource>()
  {
    var optionsFileResult = GetOptionsFilePath<TSource>();
    if (optionsFileResult.IsFailure)
      return optionsFileResult.Failure;

    return File.Exists(optionsFileResult.Success);
  }

  public virtual Result<Exception, TSource> ReadFromFile<TSource>()
  {
    var optionsFilePathResult = GetOptionsFilePath<TSource>();
    if (optionsFilePathResult.IsFailure)
      return optionsFilePathResult.Failure;

    string optionsFilePath = optionsFilePathResult.Success;

    if (File.Exists(optionsFilePath))
    {
      var getFileContentResult = Result.Run(() =>
         {
           return File.ReadAllText(optionsFilePath);
         }
      );

      if (getFileContentResult.IsFailure)
      {
        AgentSDK.Log.Error(getFileContentResult.Failure, "Failed to read from file on path {0}", optionsFilePath);
        return getFileContentResult.Failure;
      }

      string fileContent = getFileContentResult.Success;

      var convertResult = Result.Run(() =>
      {
        // JsonSerializerOptions.Web is also used in CreateOrUpdateFile, so camelCase names written
        // there read back correctly here.
        return JsonSerializer.Deserialize<TSource>(fileContent, JsonSerializerOptions.Web);
      });

      if (convertResult.IsFailure)
      {
        AgentSDK.Log.Error(convertResult.Failure, "Error while trying to deserialize object from content: {0}", fileContent);
        return convertResult.Failure;
      }
      
      return convertResult.Success;
    }

    // A missing file counts as success and carries default(TSource), which is null for class
    // types, so callers must check for null.
    return default(TSource);
  }
  
  public Result<Exception, Unit> CreateOrUpdateFile<TSource>(TSource options)
  {
    var optionsFilePathResult = GetOptionsFilePath<TSource>();
    if (optionsFilePathResult.IsFailure)
      return optionsFilePathResult.Failure;

    var createOrUpdateFileResult = Result.Run(() =>
    {
      // WriteAllText creates the file, or overwrites all of its contents if it already exists.
      File.WriteAllText(optionsFilePathResult.Success, JsonSerializer.Serialize(options, JsonSerializerOptions.Web));
    });

    if (createOrUpdateFileResult.IsFailure)
    {
      AgentSDK.Log.Error(createOrUpdateFileResult.Failure, "Error while trying to write setting on line: {0}", optionsFilePathResult.Success);
      return createOrUpdateFileResult.Failure;
    }

    return Unit.Successful;
  }

  public Result<Exception, Unit> DeleteSettingsFiles()
  {
    string workFolder = AgentSDK.Configuration.WorkFolder;
    string pathDirectory = Path.Combine(workFolder, "settings");
    if (Directory.Exists(pathDirectory))
    {
      var deleteSettingsFilesTask = Result.Run(() =>
      {
        // Only files directly in the settings folder are deleted, and subfolders are left in
        // place. If one delete throws, the files already deleted stay deleted.
        Directory.GetFiles(pathDirectory).ToList().ForEach(File.Delete);
      });

      if (deleteSettingsFilesTask.IsFailure)
      {
        AgentSDK.Log.Error(deleteSettingsFilesTask.Failure, "Failed to delete settings folder on path: {0}", pathDirectory);
        return deleteSettingsFilesTask.Failure;
      }
    }

    // A missing settings folder counts as success.
    return Unit.Successful;
  }
  
  private Result<Exception, string> GetOptionsFilePath<TSource>()
  {
    string workFolder = AgentSDK.Configuration.WorkFolder; 
    string pathDirectory = Path.Combine(workFolder, "settings");
    if (!Directory.Exists(pathDirectory))
    {
      var createFolderResult = Result.Run(() =>
      {
        return Directory.CreateDirectory(pathDirectory); 
      });
      if (createFolderResult.IsFailure)
      {
        AgentSDK.Log.Error(createFolderResult.Failure, "Failed to create settings folder on path: {0}", pathDirectory);
        return createFolderResult.Failure;
      }
    }

    // Example: with WorkFolder "./" and TSource SDKRemoteSettings, the result is
    // "./settings/sdk-remote-settings", a name with no extension. Any other type ends in a
    // FileNotFoundException failure.
    if (typeof(TSource) == typeof(SDKRemoteSettings))
    {
      pathDirectory = Path.Combine(pathDirectory, "sdk-remote-settings");
    }
    else if (typeof(TSource) == typeof(FensaTra.SDK.Modules.Agent.SDKAgentAuthSettings))
    {
      pathDirectory = Path.Combine(pathDirectory, "sdk-auth-settings");
    }
    else
    {
      AgentSDK.Log.Warning("File of settings was not found on path {0}", pathDirectory);
      return new FileNotFoundException<TSource>();
    }

    return pathDirectory;
  }
}
