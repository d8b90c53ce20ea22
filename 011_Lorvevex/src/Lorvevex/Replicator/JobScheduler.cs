/*
 * Contracts for a named job and its output. The job reports status before and after Execute and
 * writes through an assigned IOutput. That output offers verbose, plain and progress writes.
 */
using System;
using System.ComponentModel;
using Brabefen.Licensing;
using System.Xml.Schema;
using System.Timers;
using System.Data.SqlClient;
using System.Security.Cryptography;

namespace Lorvevex.Replicator
{
    public interface IJob
    {
        string Name { get; }
        string Description { get; }

        string Help { get; }

        IOutput Output { get; set; }

        String PreExecuteStatus();

        void Execute();

        String PostExecuteStatus();
    }

    public interface IOutput
    {
        void WriteVerbose(string format, params object[] array);

        void WriteVerbose(string message);

        void WriteVerbose();

        void Write(string message);

        void WriteProgress(string activity);
    }
}
