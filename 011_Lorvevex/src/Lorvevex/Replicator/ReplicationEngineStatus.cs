using System;
using Lorvevex.Replicator.BusinessEntities;
namespace Lorvevex.Replicator
{
    /// <summary>
    /// This class provides a GLOBAL SNAPSHOT of the state of an IMF ReplicationEngine instance. 
    /// This class can be used by an application for DISPLAY PURPOSES ONLY. Internal IMF guidelines 
    /// have to be followed regarding the way objects of the ReplicationEngineStatus class are 
    /// created and updated.
    /// </summary>
    public class ReplicationEngineStatus
    {
        /// <summary>
        /// This constructor is used when locally a ReplicationEngine instance has been instantiated.
        /// </summary>
        public ReplicationEngineStatus()
        {
            // The parameterless constructor fills in fixed placeholder values; State keeps its
            // default enum value because it is never assigned here.
            this._engineName = "TEST";
            this._lastPingTime = DateTime.MinValue;
            // This one-hour tolerance overrides the one-minute field default.
            this._pingTolerance = new TimeSpan(1, 0, 0);
            this._repVersion = "0.0.0.0";
        }

        /// <summary>
        /// This constructor is used when the DB state of a ReplicationEngine instance needs to be 
        /// retrieved.
        /// </summary>
        /// <param name="EngineRow">A ReplicationEngines DB row.</param>
        internal ReplicationEngineStatus(ReplicationEnginesDS.ReplicationEnginesRow EngineRow)
        {
            this._engineName = EngineRow.EngineName;
            this._lastPingTime = EngineRow.LastPingTime;
            // PingTolerance is stored in the row as milliseconds, so a value of 90000 becomes a
            // 90-second TimeSpan.
            this._pingTolerance = new TimeSpan(0, 0, 0, 0, EngineRow.PingTolerance);
            // The stored integer is cast straight to EngineState, so an undefined number still
            // yields a value here instead of an error.
            this._state = (ReplicationEngine.EngineState)EngineRow.EngineState;
        }

        private ReplicationEngine.EngineState _state;
        private string _engineName = string.Empty;
        private string _repVersion = string.Empty;
        private DateTime _lastPingTime = DateTime.MinValue;
        /// <summary>
        /// These field initializers run before either constructor body, so a constructor only needs
        /// to set the fields it changes.
        /// </summary>
        private TimeSpan _pingTolerance = new TimeSpan(0, 1, 0);

        /// <summary>
        /// The ReplicationEngine.Name.
        /// </summary>
        public string Name { get { return (this._engineName); } }
        /// <summary>
        /// The Products Version
        /// </summary>
        public string RepVersion { get { return (this._repVersion); } }
        /// <summary>
        /// The ReplicationEngine engine last ping time.
        /// </summary>
        public DateTime LastPingTime { get { return (this._lastPingTime); } }
        /// <summary>
        /// This is an extra tollerance the applications gives to the LastPingTime cell in ReplicationEngines DB 
        /// table. In an ideal situation, a ReplicationEngines.LastPingTime is being updated regularly by a 
        /// ReplicationEngine instance. However, the following problems require attention by the application 
        /// while querying this cell to determine whether an instance is still alive:
        /// <list type="bullet">
        /// <bullet>
        /// <description>
        /// The ReplicationEngines DB table can be located on a remote server. The Difference 
        /// in Time between the server and the local machine might varied.
        /// </description>
        /// </bullet>
        /// <bullet>
        /// <description>
        /// There is a possibility that a ReplicationEngine cannot update its ReplicationEngines.LastPingTime
        /// cell because SQLServer is too busy dealing with other requests. (Not very likely as the read/write to
        /// this particular cell is relative small.
        /// </description>
        /// </bullet>
        /// </list>
        /// This extra tollarance property allows an application to handle these rare differences during query time.
        /// </summary>
        public TimeSpan PingTolerance { get { return (this._pingTolerance); } }
        /// <summary>
        /// The state of the ReplicationEngine.
        /// </summary>
        public ReplicationEngine.EngineState State { get { return (this._state); } }

    }
}
