/*
 * Parses a repadm command line into a job and runs it, reporting to the console. CreateJob
 * resolves the operation to a job class in the assembly and namespace of MapBase, either through
 * the _operations table or by the class of the same name. It constructs the job and sets each
 * further argument on the job's property of that name. Main then gives the job its output, runs it
 * between its pre- and post-execute status lines, and turns any exception into an error message
 * and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace Lorvevex.Replicator.Jobs
{
    /// <summary>
    /// repadm: runs one admin command, as the help texts of the jobs give it:
    /// repadm -o &lt;Operation&gt; -Arg value ...
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Operations whose job class has another name, or takes a constructor argument.
        /// Every other operation is the job class of its own name.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, object[]>> _operations =
            new Dictionary<string, KeyValuePair<string, object[]>>(StringComparer.OrdinalIgnoreCase)
        {
            { "AddConnectionBinding", new KeyValuePair<string, object[]>("AddServerBinding", new object[0]) },
            { "ListConnectionBindings", new KeyValuePair<string, object[]>("ListServerBindings", new object[0]) },
            { "DeleteConnectionBinding", new KeyValuePair<string, object[]>("DeleteServerBinding", new object[0]) },
            { "UpdateMapConnection", new KeyValuePair<string, object[]>("UpdateMapServer", new object[0]) },
            { "MapClearQueue", new KeyValuePair<string, object[]>("MapQueueClear", new object[0]) },
            { "EnableAlertReplication", new KeyValuePair<string, object[]>("EnableDisableAlertReplication", new object[] { true }) },
            { "DisableAlertReplication", new KeyValuePair<string, object[]>("EnableDisableAlertReplication", new object[] { false }) },
            { "MoveAlerts", new KeyValuePair<string, object[]>("MoveAlerts", new object[] { true }) },
            { "CopyAlerts", new KeyValuePair<string, object[]>("MoveAlerts", new object[] { false }) },
        };

        public static int Main(string[] args)
        {
            // Declared outside the try so the catch can tell whether the job was already built;
            // only then is its help printed.
            IJob job = null;
            try
            {
                job = CreateJob(args);
                // Output is set before PreExecuteStatus and Execute are called.
                job.Output = new DefaultOutput();
                Console.WriteLine(job.PreExecuteStatus());
                job.Execute();
                Console.WriteLine(job.PostExecuteStatus());
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                if (job != null)
                {
                    Console.Error.WriteLine(job.Help);
                }
                return 1;
            }
        }

        /// <summary>
        /// The job that "-o &lt;Operation&gt;" names, with each further "-Arg value" set on its
        /// property of that name; an argument without a value sets True.
        /// </summary>
        public static IJob CreateJob(string[] args)
        {
            // At least "-o" and an operation name are needed; "-o" matches in any case.
            if (args.Length < 2 || !args[0].Equals("-o", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Usage: repadm -o <Operation> [-Arg value ...]");
            }

            KeyValuePair<string, object[]> operation;
            // The lookup ignores case; e.g. "-o copyalerts" maps to class MoveAlerts with
            // constructor argument false.
            if (!_operations.TryGetValue(args[1], out operation))
            {
                // An operation missing from the table names its own class, built with no
                // constructor arguments.
                operation = new KeyValuePair<string, object[]>(args[1], new object[0]);
            }

            // The last GetType arguments return null instead of throwing and ignore case, so an
            // unknown name reaches the check below.
            Type jobType = typeof(MapBase).Assembly.GetType(typeof(MapBase).Namespace + "." + operation.Key, false, true);
            if (jobType == null || jobType.IsAbstract || !typeof(IJob).IsAssignableFrom(jobType))
            {
                throw new ArgumentException(String.Format("Unknown operation: {0}", args[1]));
            }

            // The object array picks the constructor: empty for the parameterless one, one bool
            // for the mapped alert jobs.
            IJob job = (IJob)Activator.CreateInstance(jobType, operation.Value);

            for (int i = 2; i < args.Length; i++)
            {
                // Every argument name starts with a dash; a stray token, such as a second value
                // after a name, is rejected.
                if (!args[i].StartsWith("-"))
                {
                    throw new ArgumentException(String.Format("Unexpected value: {0}", args[i]));
                }

                PropertyInfo property = jobType.GetProperty(args[i].Substring(1), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null || !property.CanWrite)
                {
                    throw new ArgumentException(String.Format("Unknown argument: {0}", args[i]));
                }

                // A name followed by another name or by nothing is a switch: "-A -B x" sets A to
                // True and B to x.
                string value = "True";
                if (i + 1 < args.Length && !args[i + 1].StartsWith("-"))
                {
                    value = args[++i];
                }

                // The property type's converter parses the text with the invariant culture, so
                // Direction takes "Inbound"; a failed conversion throws and Main returns 1.
                property.SetValue(job, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value), null);
            }

            return job;
        }
    }
}
