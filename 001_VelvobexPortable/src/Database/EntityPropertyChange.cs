namespace Velvobex.Portable.Database
{
    // Encapsulates a change to a single entity property.
    public class EntityPropertyChange
    {
        public object OldValue { get; private set; }

        /// <summary>
        /// Only NewValue can be replaced after construction.
        /// </summary>
        public object NewValue { get; set; }

        public EntityPropertyChange(object oldValue, object newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
    }
}
