using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;

namespace Lorvevex.Common
{
    /// <summary>
    /// Formatter of the licence stored in the config database. It binds types by assembly name
    /// without version, so a licence saved by one version of the product reads back in the next.
    /// </summary>
    public class LicenseBinaryFormatter : IFormatter
    {
        private readonly BinaryFormatter _formatter = new BinaryFormatter { AssemblyFormat = FormatterAssemblyStyle.Simple };

        public SerializationBinder Binder
        {
            get { return this._formatter.Binder; }
            set { this._formatter.Binder = value; }
        }

        public StreamingContext Context
        {
            get { return this._formatter.Context; }
            set { this._formatter.Context = value; }
        }

        public ISurrogateSelector SurrogateSelector
        {
            get { return this._formatter.SurrogateSelector; }
            set { this._formatter.SurrogateSelector = value; }
        }

        public object Deserialize(Stream serializationStream)
        {
            return this._formatter.Deserialize(serializationStream);
        }

        public void Serialize(Stream serializationStream, object graph)
        {
            this._formatter.Serialize(serializationStream, graph);
        }
    }
}
