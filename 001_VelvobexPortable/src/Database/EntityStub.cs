#region Using Directives

using System;
using System.Collections.Generic;
using Velvobex.Portable.Serialization;

using Velvobex.Portable.Logging;


#endregion

namespace Velvobex.Portable.Database
{
    /// <summary>
    ///     Stub for an Entity object used when object hierarchy cannot be loaded,
    ///     e.g. when an entity descriptor is not in the local Everything database.
    /// </summary>
    public class EntityStub
    {
        /// <summary>
        ///     Which table is this entity from?  Cannot use "TableName" here,
        ///     it conflicts with getting the table name from underlying
        ///     Entity class.
        /// </summary>
        public string RawTableName { get; set; }

        /// <summary>
        ///     Which table is this entity really from, after the "Raw" has been
        ///     removed?
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        ///     For table access with no table name -- default.
        /// </summary>
        public EntityStub()
            : this(null)
        {
        }

        /// <summary>
        ///     The values the user has entered.
        /// </summary>
        [BoisMember(true)]
        protected Dictionary<string, object> _values =
            new Dictionary<string, object>();

        /// <summary>
        ///     Used to ensure thread-safe access to the collection of property changes.
        /// </summary>
        protected readonly object _syncRoot = new object();

        /// <summary>
        ///     Sets up the raw and real table names.
        /// </summary>
        /// <param name="tableName"></param>
        public EntityStub(string tableName)
        {
            // RawTableName keeps the name as passed, including any "Raw" suffix.
            RawTableName = tableName;
            SetTableName(tableName);
            ReferenceCounter.Register(this);
        }

        /// <summary>
        /// Sets the table name, so the appropriate bindings are made, etc.
        /// </summary>
        /// <param name="tableName"></param>
        public void SetTableName(string tableName)
        {
            // Null or whitespace names are kept exactly as given. Otherwise a trailing "Raw" is
            // cut, case-sensitively: "OrdersRaw" becomes "Orders".
            TableName = tableName;
            if (!string.IsNullOrWhiteSpace(tableName))
            {
                //if the tablename is a raw table for whatever reason, then chop off the RAW at the end to get the table name
                TableName = tableName.EndsWith("Raw") ?
                    tableName.Substring(0, tableName.Length - 3) :
                        tableName;
            }
        }

        /// <summary>
        ///     Gets or sets the value of the provided property.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        [BoisMember(false)]
        public virtual Object this[string propertyName]
        {
            get { return GetValue(propertyName); }
            // Indexer writes always raise a property change when the value differs.
            set { SetValue(propertyName, value); }
        }

        /// <summary>
        ///     Gets the estimated size of this object if serialized using BinaryFormatter.
        /// </summary>
        /// <returns></returns>
        public Int64 GetEstimatedSize()
        {
            //Estimate the number of bytes for each property we've loaded, if we've loaded something.
            Int64 rVal = 0;
            foreach (var property in GetProperties())
            {
                // Each property costs its name length, plus 1 for null, the byte count for binary
                // data, or 2 bytes per character of its text otherwise. Example: "Name" = "Bob"
                // gives 4 + 6 = 10, and "Id" = 42 gives 2 + 4 = 6.
                rVal += property.Length;
                var val = GetValue(property);
                if (val == null)
                {
                    rVal += 1;
                    continue;
                }

                //Blob or binary data
                if ((val is byte[]) || (val is EntityBinaryHolder))
                {
                    if (val is EntityBinaryHolder)
                    {
                        rVal += ((EntityBinaryHolder)val).GetLength(null);
                    }
                    else
                    {
                        var bytes = (byte[])val;
                        rVal += Convert.ToInt64(bytes.Length);
                    }
                }
                //Just default to strings for everything else.
                else
                {
                    rVal += (val.ToString().Length * 2);
                }
            }
            return rVal;
        }

        /// <summary>
        ///     Returns the names of all columns/properties we know are set.
        /// </summary>
        /// <returns>List of properties that are set.</returns>
        public IEnumerable<string> GetProperties()
        {
            // This is the dictionary's live key collection, not a copy, so it reflects later
            // additions and removals.
            return _values.Keys;
        }

        /// <summary>
        ///     Gets the value of the specified value.
        ///     Please do not use this directly - always use the generated properties.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        protected Object GetValue(string name)
        {
            Object value;
            // A missing name and a name stored as null both return null; use HasValue to tell them
            // apart.
            if (_values.TryGetValue(name, out value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        ///     Sets the value of the property.
        ///     Please do not use this directly - always use the generated properties.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        protected void SetValue(string name, object value)
        {
            SetValue(name, value, true);
        }


        /// <summary>
        ///     Sets the value of the property, sending out a property changed event
        ///     if specified.
        ///     Please do not use this directly - always use the generated properties.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="raisePropertyChanged"></param>
        protected void SetValue(string name, object value, bool raisePropertyChanged)
        {
            var previousValue = GetValue(name);

            // DBNull is matched by type name and stored as null, so a database null and a plain
            // null compare equal below.
            if (value != null && value.GetType().Name == "DBNull")
            {
                value = null;
            }

            //If it's already in our collection, then we don't need to do anything
            //Need to account for null values as well
            if (_values.ContainsKey(name))
            {
                // These shortcut checks run outside the lock and apply only to names already
                // present. A name set to null for the first time is still added and raises a
                // change.
                if ((previousValue == null) &&
                    (value == null))
                {
                    return;
                }
                // Values whose ToString() text matches count as unchanged: replacing the string
                // "5" with the int 5 keeps the old value and raises no event. Binary holders skip
                // this text test and always reach the stored-value comparison.
                if ((object.ReferenceEquals(previousValue, value)) ||
                    ((previousValue != null) &&
                     (value != null) &&
                     (previousValue.ToString() == value.ToString()) &&
                     !(previousValue is EntityBinaryHolder) && !(value is EntityBinaryHolder)))
                {
                    return;
                }
            }

            lock (_syncRoot)
            {
                //Add the property if it isn't in our collection yet.
                if (!_values.ContainsKey(name))
                {
                    _values.Add(name, value);
                }
                else
                {
                    // Checked again under the lock because the value may have changed since the
                    // checks above.
                    if (object.Equals(_values[name], value))
                    {
                        return;
                    }
                    _values[name] = value;
                }
            }

            //Call the Property Changed delegate if specified.
            if (raisePropertyChanged)
            {
                // Raised after the lock is released, with the value read before the update as
                // oldValue.
                OnPropertyChanged(name, previousValue, value);
            }
        }

        /// <summary>
        ///     Called when the property of the entity changes.
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        protected virtual void OnPropertyChanged(String propertyName, Object oldValue, Object newValue)
        {
        }

        /// <summary>
        ///     Use this to reload the entity in the database or from the server
        ///     if using the client
        /// </summary>
        public virtual void BeginInitialize()
        {
        }

        /// <summary>
        ///     Completes the initialization process.  Actual initialization will not work correctly
        ///     unless this is called after BeginInitialize().
        /// </summary>
        public virtual void EndInitialize()
        {
        }

        /// <summary>
        ///     Clears all attributes that have been set on this object.
        /// </summary>
        public virtual void Reset()
        {
        }

        /// <summary>
        ///     Returns true if this column has a value from the database.  Used for the read
        ///     only entities.
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public bool HasValue(string columnName)
        {
            return _values.ContainsKey(columnName);
        }

        /// <summary>
        /// Removes the specified value from the entity.  Used for the read
        ///     only entities.
        /// </summary>
        /// <param name="columnName"></param>
        public virtual void RemoveValue(string columnName)
        {
            // Removal raises no property change, and a name that is not present is ignored.
            if (HasValue(columnName))
            {
                _values.Remove(columnName);
            }
        }
    }
}
