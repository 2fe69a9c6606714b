using System;

namespace Renlerio.CalcEngine.Context
{
    /// <summary>
    /// What the context says of a property.
    /// </summary>
    public class PropertyContext
    {
        /// <summary>
        /// The type that the property's values are converted to.
        /// </summary>
        public Type Type { get; set; }
    }
}
