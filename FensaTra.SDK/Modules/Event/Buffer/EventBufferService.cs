using FensaTra.SDK.Modules.Event.Api.Options;
using FensaTra.SDK.Modules.Event.Models;
using FensaTra.SDK.Setup;
using torrelioSmart.DesignPatterns.Results;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace FensaTra.SDK.Modules.Event.Buffer
{
    /// <summary>
    /// Stores events as JSON files in an "events" subfolder of the given directory, so they can be
    /// read back later.
    /// </summary>
    internal class EventBufferService
    {
        private readonly string _pathDirectory;

        public EventBufferService(string pathDirectory)
        {
            _pathDirectory = Path.Combine(pathDirectory, "events");
        }

        public Result<Exception, Unit> WriteBufferFile(AgentSendEventOptions eventSend)
        {
            // The folder is created on demand. If that fails, the error is logged and returned and
            // nothing is written.
            if (!Directory.Exists(_pathDirectory))
            {
                var resultDirectory = Result.Run(() => Directory.CreateDirectory(_pathDirectory));

                if (resultDirectory.IsFailure)
                {
                    AgentSDK.Log.Error(resultDirectory.Failure, "Failed to create folder on path: {0}", _pathDirectory);
                    return resultDirectory.Failure;
                }
            }

            // Each name combines a UTC timestamp with a new GUID, so two writes in the same
            // millisecond still get distinct files.
            string filePath = CreateFileName(_pathDirectory);
            var resultFile = Result.Run(() => File.WriteAllText(filePath, JsonSerializer.Serialize(eventSend, JsonSerializerOptions.Web)));

            if (resultFile.IsFailure)
            {
                AgentSDK.Log.Error(resultFile.Failure, "Failed to write all text on path: {0}", _pathDirectory);
                return resultFile.Failure;
            }

            return Unit.Successful;
        }

        public Result<Exception, Dictionary<string, AgentSendEventOptions>> ReadBufferFiles()
        {
            // Keys are full file paths, so RemoveBufferFiles can delete exactly the files that
            // were read.
            var events = new Dictionary<string, AgentSendEventOptions>();

            if (Directory.Exists(_pathDirectory))
            {
                var resultGetFile = Result.Run(() => Directory.GetFiles(_pathDirectory, "*.txt"));
                if (resultGetFile.IsFailure)
                {
                    AgentSDK.Log.Error(resultGetFile.Failure, "Failed to write all text on path: {0}", _pathDirectory);
                    return resultGetFile.Failure;
                }

                var filePaths = resultGetFile.Success;
                foreach (var file in filePaths)
                {
                    var resultGetFileData = Result.Run(() => File.ReadAllText(file));
                    if (resultGetFileData.IsFailure)
                    {
                        AgentSDK.Log.Error(resultGetFileData.Failure, "Failed to read all text from file: {0}", file);
                        // A read failure ends the whole scan and returns the error; events
                        // gathered so far are not returned.
                        return resultGetFileData.Failure;
                    }

                    var resultDeserialize = Result.Run(() => JsonSerializer.Deserialize<AgentSendEventOptions>(resultGetFileData.Success, JsonSerializerOptions.Web));
                    if (resultDeserialize.IsFailure)
                    {
                        AgentSDK.Log.Error(resultDeserialize.Failure, "Failed to read the event from file: {0}", file);
                        // An unparseable file is logged and skipped but left on disk, so it turns
                        // up again on every later read.
                        continue;
                    }

                    events.Add(file, resultDeserialize.Success);
                }
            }

            // Returns null rather than an empty dictionary when there is no folder or no readable
            // event.
            return events.Count > 0 ? events : null;
        }

        /// <summary>
        /// The result of each single write is not passed back to the caller.
        /// </summary>
        internal void WriteBufferFiles(AgentSendEventsModel agentSendEventsModel)
        {
            foreach (var eventSend in agentSendEventsModel.EventList)
            {
                WriteBufferFile(eventSend);
            }
        }

        public Result<Exception, Unit> RemoveBufferFiles(List<string> filesNames)
        {
            // With the folder gone, nothing is deleted and success is returned. The first failed
            // delete stops the loop, and the remaining files stay on disk.
            if (Directory.Exists(_pathDirectory))
            {
                foreach (var file in filesNames)
                {
                    var resultDeleteFile = Result.Run(() => File.Delete(file));

                    if (resultDeleteFile.IsFailure)
                    {
                        AgentSDK.Log.Error(resultDeleteFile.Failure, "Failed to delete event buffer file: {0}", file);
                        return resultDeleteFile.Failure;
                    }
                }
            }

            return Unit.Successful;
        }

        private string CreateFileName(string pathDirectory)
        {
            // The name format is yyyyMMddTHH-mm-ss-fff, then "_", then the GUID as 32 hex digits
            // without dashes. The ".txt" suffix is what ReadBufferFiles filters on.
            return pathDirectory + "/" + DateTime.UtcNow.ToString("yyyyMMddTHH-mm-ss-fff") + "_" + Guid.NewGuid().ToString("N") + ".txt";
        }
    }
}
