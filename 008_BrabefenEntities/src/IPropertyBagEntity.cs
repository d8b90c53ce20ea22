using System.Collections;

namespace Brabefen.Entities
{
    /// <summary>
    /// Key–value properties on one item.
    /// </summary>
    public interface IPropertyBagEntity : IEntity
    {
        /// <summary>
        /// Gets the item properties hashtable.
        /// </summary>
        /// <value>The item properties.</value>
        /// <remarks>
        /// The key represents an unique property value, which represents the property 
        /// name. The value represents the actual property value.
        /// </remarks>
        Hashtable ItemProperties { get; }
    }
}
