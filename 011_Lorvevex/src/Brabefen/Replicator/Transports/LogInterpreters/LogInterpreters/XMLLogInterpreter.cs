namespace Brabefen.Replicator.Transports.LogInterpreters.LogInterpreters
{
    /// <summary>
    /// The log interpreter the connection page records, by its assembly-qualified name, for a
    /// transport with log parsing on. Nothing loads it by that name yet and no file gives the
    /// log format, so it holds no reading of its own.
    /// </summary>
    public class XMLLogInterpreter
    {
    }
}
