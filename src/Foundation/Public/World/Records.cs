/*
 * World records are read by key; operation handlers register by name and receive the sender id,
 * data and a writer for reading and writing keys, and Request submits an operation with data;
 * IsReady is a separate flag.
 */
using System;

namespace PRIRONOR.Foundation.Public.World
{
    public interface IWorldRecordService
    {
        bool IsReady { get; }
        string Read(string key);
        IDisposable RegisterOperation(string operation, WorldRecordOperation handler);
        bool Request(string operation, string data);
    }

    public interface IWorldRecordWriter
    {
        string Read(string key);
        bool Write(string key, string value);
    }

    public delegate void WorldRecordOperation(long sender, string data, IWorldRecordWriter record);
}
