/*
 * Abstract base for the entity mappers. Subclasses report an event type name, write an event's
 * entities into a Hashtable of named fields and rebuild the entities from it. An optional
 * PreSerialize hook does nothing by default. The two getField helpers read a field and coerce it
 * to the requested type, so values stored as strings or in other forms can still be read as
 * numbers, enums, Guids or strings.
 */
using System;
using System.Reflection;
using System.Collections;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator;

namespace Brabefen.Replicator.EntityMappers
{
    internal abstract class EntityMapperBase : IEntityMapper
    {
        private const string PARSE_METHOD_NAME = "Parse";

        #region Properties

        public abstract string EventTypeName { get; }

        #endregion Properties

        #region Serialize / Deserialise

        public abstract void Serialize(ControllerEvent Event, Hashtable Fields);

        public abstract void Deserialize(ControllerEvent Event, Hashtable Fields, Type DeserializedEntityType);

        #endregion Serialize / Deserialize

        public virtual void PreSerialize(ControllerEvent Event) { }

        /// <summary>
        /// Missing keys and null values give default(T), for example 0 for long or false for bool.
        /// A value already of type T is returned as it is. Otherwise strings use ToString, Guid
        /// uses its string constructor, enums use Enum.Parse on the text, and other types use a
        /// public Parse(string) found by reflection, so a stored "42" read as long gives 42.
        /// </summary>
        protected T getField<T>(Hashtable Fields, string FieldName)
        {
            if (Fields.ContainsKey(FieldName))
            {
                object result = Fields[FieldName];
                if (result == null)
                {
                    return default(T);
                }
                else if (! (result is T))
                {
                    if (typeof(T) == typeof(string))
                    {
                        result = result.ToString();
                    }
                    else if (typeof(T) == typeof(System.Guid))
                    {
                        ConstructorInfo constructor = typeof(T).GetConstructor(new Type[1] { typeof(string) });
                        if (constructor != null)
                        {
                            result = (T)constructor.Invoke(new object[] { result });
                        }
                    }
                    else if(typeof(T).IsEnum)
                    {
                        result = (T)Enum.Parse(typeof(T), result.ToString());
                    }
                    else
                    {
                        var pars = typeof(T).GetMethod(PARSE_METHOD_NAME, new Type[] { typeof(string) });
                        if (pars != null)
                        {
                            result = (T)pars.Invoke(null, new object[] { result });
                        }
                        else
                        {
                            // Without a Parse method the value becomes null, which comes back as
                            // null for reference types.
                            result = null;
                        }
                    }
                }
                return (T)result;
            }
            return default(T);
        }

        /// <summary>
        /// Uses the same coercion as above, but the type test and the returned cast use X while the
        /// conversion uses T. When T has no Parse method, the original value is kept and cast to X.
        /// </summary>
        protected X getField<T, X>(Hashtable Fields, string FieldName)
        {
            if (Fields.ContainsKey(FieldName))
            {
                object result = Fields[FieldName];
                if (result == null)
                {
                    return default(X);
                }
                else if (!(result is X))
                {
                    if (typeof(T) == typeof(string))
                    {
                        result = result.ToString();
                    }
                    else if (typeof(T) == typeof(System.Guid))
                    {
                        ConstructorInfo constructor = typeof(T).GetConstructor(new Type[1] { typeof(string) });
                        if (constructor != null)
                        {
                            result = (T)constructor.Invoke(new object[] { result });
                        }
                    }
                    else if (typeof(T).IsEnum)
                    {
                        result = (T)Enum.Parse(typeof(T), result.ToString());
                    }
                    else
                    {
                        var pars = typeof(T).GetMethod(PARSE_METHOD_NAME, new Type[] { typeof(string) });
                        if (pars != null)
                        {
                            result = (T)pars.Invoke(null, new object[] { result });
                        }
                    }
                }
                return (X)result;
            }
            return default(X);
        }
    }
}
