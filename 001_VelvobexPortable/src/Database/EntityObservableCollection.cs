/*
 * Keeps an observable list of entities and, alongside it, a list of named groups built from one
 * property's value. Each insert, replace, remove and clear also updates the groups. Each item's
 * PropertyChanged event is watched, so a change to the grouping property moves the item to another
 * group, and a deleted or processed entity leaves the list. Groups created while the constructor
 * loads the items are sorted once; groups created later are appended at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Serialization;

namespace Velvobex.Portable.Database
{
    /// <summary>
    /// A group is itself the list of its items. Group and GroupedItems both refer to this same
    /// instance, and GroupedItems becomes null after Cleanup.
    /// </summary>
    public class EntityGroup : RangeObservableCollection<object>
    {
        public string Name { get; set; }

        public string FirstChar
        {
            get
            {
                // Yields the first character of Name, or an empty string when Name is null.
                return this.Name != null ? this.Name[0].ToString() : string.Empty;
            }
        }

        public EntityGroup Group => this;

        public RangeObservableCollection<object> GroupedItems { get; private set; }

        public EntityGroup()
        {
            this.GroupedItems = this;
        }

        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Caps the shown count at MaxGroupSize: with a limit of 200 and 201 items it returns
        /// "200+".
        /// </summary>
        public string GroupCount
        {
            get
            {
                if (this.Count <= this.MaxGroupSize)
                {
                    return this.Count.ToString();
                }
                return this.MaxGroupSize + "+";
            }
        }

        public override void Cleanup()
        {
            this.GroupedItems = null;
            base.Cleanup();
        }
    }

    public class EntityObservableCollection : EntityObservableCollection<Entity>
    {
        /// <summary>
        /// GroupLength is the number of characters kept from a group value. NoValueString names the
        /// group for items whose value is null or blank.
        /// </summary>
        public const string GroupByPropertyName = "GroupBy";
        public const string NoValueString = "No Value";
        public const int GroupLength = 256;

        public EntityObservableCollection()
        {
        }

        public EntityObservableCollection(IEntityCollection<Entity> entities)
            : base(entities)
        {
        }

        public EntityObservableCollection(IEntityCollection<Entity> entities, int maxGroupSize)
            : base(entities, null, null, maxGroupSize)
        {
        }

        public EntityObservableCollection(IEntityCollection<Entity> entities, string group, IComparer comparer, int maxGroupSize)
            : base(entities, group, comparer, maxGroupSize)
        {        
        }
    }

    public class EntityObservableCollection<T> : RangeObservableCollection<T>, IEntityObservableCollection<T>
        where T : class
    {
        private readonly string _groupByPropertyName; // when user choose to group by some property
        private readonly RangeObservableCollection<EntityGroup> _groups = new RangeObservableCollection<EntityGroup>();
        private readonly string _tableName;

        public EntityObservableCollection()
        {
            _tableName = null;
        }

        public EntityObservableCollection(IEntityCollection<T> entities)
            : this(entities, null)
        {
        }

        /// <summary>
        /// Uses no comparer and a maximum group size of 200.
        /// </summary>
        public EntityObservableCollection(IEntityCollection<T> entities, string group)
            : this(entities, group, null, 200)
        {
        }

        /// <summary>
        /// The grouping property is stored before the items are added, because adding an item
        /// places it in a group. Group notifications stay off while loading; afterwards the groups
        /// are sorted with the given comparer, or ordinally by name, and put back in one step.
        /// </summary>
        public EntityObservableCollection(IEntityCollection<T> entities, string group, IComparer comparer, int maxGroupSize)
            : base(entities, false)
        {
            this._groupByPropertyName = group;
            this._tableName = entities.TableName;
            this.MaxGroupSize = maxGroupSize;
            this._groups.SuppressNotification = true;
            this.AddItems(entities);

            foreach (object item in this)
            {
                var notify = item as INotifyPropertyChanged;
                if (notify != null)
                {
                    // Unsubscribing before subscribing keeps a handler from being attached twice
                    // to the same item.
                    notify.PropertyChanged -= this.CollectionItem_PropertyChanged;
                    notify.PropertyChanged += this.CollectionItem_PropertyChanged;
                }
            }

            var allGroups = this._groups.ToArray();
            this._groups.Clear();
            if (comparer != null)
            {
                Array.Sort(allGroups, comparer);
            }
            else
            {
                Array.Sort(allGroups, (g1, g2) => string.CompareOrdinal(g1.Name, g2.Name));
            }
            this._groups.AddItems(allGroups);
            this._groups.SuppressNotification = false;
        }

        public T AddNew()
        {
            return this.AddNew(null);
        }

        /// <summary>
        /// EntityStub types are created with the table name when one is known, and with a
        /// parameterless constructor otherwise. The callback runs before the item is added, so
        /// values it sets are already there when the item is placed in a group.
        /// </summary>
        public T AddNew(Action<T> callback)
        {
            T addedItem;
            if (typeof(EntityStub).IsAssignableFrom(typeof(T)))
            {
                if (string.IsNullOrWhiteSpace(_tableName))
                {
                    addedItem = (T)Activator.CreateInstance(typeof(T));
                } else
                {
                    addedItem = (T)Activator.CreateInstance(typeof(T), _tableName);
                }
                
            }
            else
            {
                addedItem = (T)Activator.CreateInstance(typeof(T));
            }
            if (callback != null)
            {
                callback(addedItem);
            }
            this.Add(addedItem);
            var notify = addedItem as INotifyPropertyChanged;
            if (notify != null)
            {
                notify.PropertyChanged -= this.CollectionItem_PropertyChanged;
                notify.PropertyChanged += this.CollectionItem_PropertyChanged;
            }
            return addedItem;
        }

        /// <summary>
        /// Finds the group whose Name equals the item's group value and creates it if needed. An
        /// item is added while the group holds at most MaxGroupSize items, so a group can reach
        /// MaxGroupSize + 1: with 200, the 201st item is kept and later ones are not.
        /// </summary>
        private void AddItemToGroup(object item)
        {
            lock (this._groups)
            {
                var groupValue = this.GetGroupValue(item, _groupByPropertyName);
                var actGroup = this._groups.SingleOrDefault(g => g.Name == groupValue);
                if (actGroup == null)
                {
                    actGroup = new EntityGroup { Name = groupValue, MaxGroupSize = MaxGroupSize };
                    this._groups.Add(actGroup);
                }
                if (!actGroup.Contains(item) && actGroup.Count <= this.MaxGroupSize)
                {
                    actGroup.Add(item);
                }
            }
        }

        /// <summary>
        /// Removes the item from every group that holds it, then discards every group left empty,
        /// including empty groups that never held this item.
        /// </summary>
        private void RemoveItemFromGroup(object item)
        {
            lock (this._groups)
            {
                var deleteGroups = new List<EntityGroup>();
                foreach (var group in this._groups)
                {
                    if (group.Contains(item))
                    {
                        group.Remove(item);
                    }
                    if (group.Count == 0)
                    {
                        deleteGroups.Add(group);
                    }
                }
                foreach (var deleteGroup in deleteGroups)
                {
                    deleteGroup.Cleanup();
                    this._groups.Remove(deleteGroup);
                }
            }
        }
        
        private void CollectionItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Check if the group by is the changed item and there have been other groups by in the collection.  If so, this
            // requires us to re-scan for the new group and see if we can remove the old one.
            if (e.PropertyName == this._groupByPropertyName)
            {
                this.RemoveItemFromGroup(sender);
                this.AddItemToGroup(sender);
            }

            // Only Entity instances are checked further. An entity that is deleted, or whose
            // "__Processed" value is not null, is taken out of the list and out of its groups.
            var entity = sender as Entity;
            if (entity == null) return;
            if (entity.IsDeleted || entity["__Processed"] != null)
            {
                this.Remove((T) sender);
                this.RemoveItemFromGroup(sender);
            }
        }
        
        public RangeObservableCollection<EntityGroup> Groups => this._groups;

        public string GroupBy => this._groupByPropertyName;

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            this.AddItemToGroup(item);
        }

        protected override void SetItem(int index, T item)
        {
            // The group removal uses the item being replaced, so the replaced item leaves its
            // group.
            this.RemoveItemFromGroup(this[index]);
            var notify = this[index] as INotifyPropertyChanged;
            if (notify != null)
            {
                notify.PropertyChanged -= this.CollectionItem_PropertyChanged;
            }
            base.SetItem(index, item);
            this.AddItemToGroup(item);
        }


        protected override void RemoveItem(int index)
        {
            // The item is read before the base removal, because the index no longer refers to it
            // afterwards.
            var item = this[index];
            base.RemoveItem(index);
            var notify = item as INotifyPropertyChanged;
            if (notify != null)
            {
                notify.PropertyChanged -= this.CollectionItem_PropertyChanged;
            }
            this.RemoveItemFromGroup(item);
        }


        /// <summary>
        /// Each item is detached and taken out of its groups before the base list is cleared, so
        /// emptied groups are discarded too.
        /// </summary>
        protected override void ClearItems()
        {
            foreach (var item in this)
            {
                var notify = item as INotifyPropertyChanged;
                if (notify != null)
                {
                    notify.PropertyChanged -= this.CollectionItem_PropertyChanged;
                }
                this.RemoveItemFromGroup(item);
            }
            base.ClearItems();
        }

        protected void AddItems(IEnumerable<T> list, bool raiseEvent)
        {
            // A null list throws. Each item goes through Add, which runs InsertItem, so every
            // added item is also grouped.
            if (list == null) throw new ArgumentNullException("list");
            foreach (var item in list)
            {
                this.Add(item);
            }
        }

        /// <summary>
        /// Returns "All" when no grouping property is set, so every item shares one group.
        /// Otherwise it uses the property's text cut to 256 characters, or "No Value" when the item
        /// is not an EntityStub or the value is null or blank. SafeUpper is called with null here,
        /// so it leaves the case unchanged.
        /// </summary>
        private string GetGroupValue(object entity, string propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
            {
                return "All";
            }
            string result = this.SafeUpper(this.SafeSubstring(EntityObservableCollection.NoValueString, EntityObservableCollection.GroupLength), null);

            object value = null;
            var e = entity as EntityStub;
            if (e != null)
            {
                value = e[propertyName];
            }
            if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
            {
                return result;
            }

            return this.SafeUpper(this.SafeSubstring(value.ToString(), EntityObservableCollection.GroupLength), null);
        }

        private string SafeUpper(string input, bool? upperCase)
        {
            if (upperCase == null)
            {
                return input;
            }

            return upperCase.Value ? input.ToUpper() : input.ToLower();
        }

        /// <summary>
        /// Returns at most length characters: with length 256, a 300-character string keeps its
        /// first 256 and a shorter one is returned whole.
        /// </summary>
        private string SafeSubstring(string input, int length)
        {
            if (input.Length >= length)
            {
                return input.Substring(0, length);
            }
            return input.Length > 0 ? input.Substring(0) : string.Empty;
        }

        /// <summary>
        /// Notifications are switched off on the list, on the group list and on each group before
        /// they are cleaned up.
        /// </summary>
        public override void Cleanup()
        {
            this.SuppressNotification = true;
            this._groups.SuppressNotification = true;
            lock (this._groups)
            {
                foreach (var group in this._groups)
                {
                    group.SuppressNotification = true;
                    group.Cleanup();
                }
                this._groups.Cleanup();
            }

            base.Cleanup();
        }
    }
}
