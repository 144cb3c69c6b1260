/*
 * Saves each operation's Result as a JSON file in a per-device folder under the root path and
 * rebuilds it later from the stored type name. AddResponse writes one file per operation id.
 * GetResponse and GetTransaction read a named file back, and GetLastResult picks the device's most
 * recently written file. Every file access of an instance runs under its one lock object, so a
 * read never overlaps a write made through the same instance.
 */
using System;
using System.IO;
using System.Linq;
using CommonClasses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using POSServer.Interface;

namespace POSServer.DataStorage
{
    public enum LogLevel
    {
        Debug,
        Info,
        Error,
    }

    /// <summary>
    /// Keeps the result of each operation as a JSON file under db/&lt;device id&gt;/, so results
    /// outlive a restart; the newest file is the device's last result.
    /// </summary>
    class DataStorage
    {
        private readonly string pathDB;
        private readonly object lockObject = new object();

        /// <summary>
        /// This is the on-disk shape of a result: DataType keeps the full type name of the result
        /// data so Read can turn Data back into that type.
        /// </summary>
        private class StoredResult
        {
            public bool Success;
            public int? ErrorCode;
            public string DataType;
            public JToken Data;
        }

        public DataStorage(string pathDB)
        {
            this.pathDB = pathDB;
            Directory.CreateDirectory(pathDB);
        }

        /// <summary>
        /// Characters that are invalid in file names are removed rather than rejected, so "a/b"
        /// becomes folder "ab"; a null or empty id yields the root folder itself.
        /// </summary>
        private string DeviceFolder(string deviceId) => Path.Combine(pathDB, string.Concat((deviceId ?? "").Split(Path.GetInvalidFileNameChars())));

        /// <summary>
        /// A blank operation id maps to last.json, so each save without an id overwrites that one
        /// file.
        /// </summary>
        private string OperationFile(string deviceId, string idOperation) =>
            Path.Combine(DeviceFolder(deviceId), (string.IsNullOrWhiteSpace(idOperation) ? "last" : string.Concat(idOperation.Split(Path.GetInvalidFileNameChars()))) + ".json");

        public void AddResponse(string deviceId, string idOperation, Result result)
        {
            // A blank device id or a null result is dropped without any error.
            if (string.IsNullOrWhiteSpace(deviceId) || result == null)
                return;
            var stored = new StoredResult
            {
                Success = result.Success,
                ErrorCode = result.ErrorCode,
                DataType = result.ResultData?.GetType().FullName,
                Data = result.ResultData == null ? null : JToken.FromObject(result.ResultData)
            };
            lock (lockObject)
            {
                Directory.CreateDirectory(DeviceFolder(deviceId));
                File.WriteAllText(OperationFile(deviceId, idOperation), JsonConvert.SerializeObject(stored));
            }
        }

        public Result GetResponse(string deviceId, string idOperation)
        {
            var file = OperationFile(deviceId, idOperation);
            lock (lockObject)
                return File.Exists(file) ? Read(file) : null;
        }

        public ResponseDTO GetTransaction(string deviceId, string idOperation)
        {
            return (GetResponse(deviceId, idOperation)?.ResultData as BaseResponseDTO)?.result;
        }

        /// <summary>
        /// The newest stored result of the device; throws DeviceIdNotFound when there is none.
        /// </summary>
        public Result GetLastResult(string deviceId)
        {
            lock (lockObject)
            {
                var folder = new DirectoryInfo(DeviceFolder(deviceId));
                // The newest file is judged by last write time, so rewriting an older operation
                // file makes it the last result.
                var last = string.IsNullOrWhiteSpace(deviceId) || !folder.Exists ? null : folder.GetFiles("*.json").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                if (last == null)
                    throw TerminalStatuses.ValueIsNullOrEmpty.GetServiceCommandException($"No stored result for device '{deviceId}'");
                return Read(last.FullName);
            }
        }

        private static Result Read(string file)
        {
            var stored = JsonConvert.DeserializeObject<StoredResult>(File.ReadAllText(file));
            // The type is looked up only in the assembly that defines Result. When it is absent or
            // not found there, the data is not rebuilt, and a failure carries Data's JSON text as
            // its message.
            var type = stored.DataType == null ? null : typeof(Result).Assembly.GetType(stored.DataType);
            if (type == null)
                return stored.Success ? Result.Ok() : Result.Fail(stored.Data?.ToString());
            // dynamic lets Ok and Fail pick their overloads by the runtime type of the rebuilt
            // data.
            dynamic data = stored.Data.ToObject(type);
            return stored.Success ? (Result)Result.Ok(data) : (Result)Result.Fail(data, stored.ErrorCode);
        }
    }
}
