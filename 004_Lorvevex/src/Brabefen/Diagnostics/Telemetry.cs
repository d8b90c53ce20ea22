/*
 * Stores the instance ID and opt-in flag that Init sets for every telemetry class, and writes
 * trace lines for lifecycle calls; Setup checks the stored ID before tracing.
 */
using System;
using System.Diagnostics;
using PreEmptive.Attributes;

namespace Brabefen.Diagnostics
{
    public class Telemetry
    {
        protected static string _instanceId = "Registration Key Unknown";
        private const string UNKNOWN_REG_KEY_MSG = "Registration Key Unknown";
        protected static bool _optIn;

        public static string InstanceId
        {
            get { return _instanceId; }
        }

        public static bool OptIn
        {
            get
            {
                // Every read of OptIn writes a trace line, so polling it repeatedly fills the
                // trace output.
                Trace.WriteLine("Telemetry.OptIn >> Returned " + _optIn.ToString());
                return _optIn;
            }
        }

        public static void Init(string InstanceId, bool OptIn)
        {
            _instanceId = InstanceId;
            _optIn = OptIn;
        }

        public static void Setup()
        {
            // The default ID is non-empty, so this check passes before Init is called. It throws
            // only after Init has stored null or an empty string.
            if (string.IsNullOrEmpty(_instanceId))
                throw new InvalidOperationException("Telemetry has not been initialized.");
            Trace.WriteLine("Telemetry.StartUp");
        }

        public static void TearDown()
        {
            Trace.WriteLine("Telemetry.TearDown");
        }

        public static void PerformanceProbe()
        {
            Trace.WriteLine("Telemetry.PerformanceProbe");
        }

        public static void SystemProfile()
        {
            Trace.WriteLine("Telemetry.SystemProfile");
        }
    }
}
