/*
 * Describes one synchronized table's schema (its column list, filter fragments and name variants)
 * and adds small records for per-table sync state, device subscriptions and per-table version
 * markers. SyncSchemaTable keeps a mutable Columns list that the Add helpers append to or insert
 * into. The key, non-key and change-tracking properties scan that list again on every read.
 * Setting TableName also fixes the Raw and _CT names that IsTableForName matches against.
 * FriendlyTableName is derived from TableName on its first read and then kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Velvobex.Portable.Serialization;

namespace Velvobex.Portable.Synchronization
{
	public class SyncSchemaTable
	{
		public SyncSchemaTable()
		{
			Columns = new List<SyncSchemaColumn>();
		}


		public Guid? TableId { get; set; }

		public bool IsRenamed { get; set; }

		public string OriginalTableName { get; set; }
		private string tableName;
		private string friendlyTableName;
		private string rawTableName;
		private string ctTableName;
		private Dictionary<string, string> _columnValueConverters;


		public string TableName
		{
			get
			{
				return tableName;
			}

			set
			{
				this.tableName = value;
				// The suffixed names are fixed here, so they only follow the name as last
				// assigned: "Asset" gives "AssetRaw" and "Asset_CT", and a null name gives "Raw"
				// and "_CT".
				rawTableName = value + "Raw";
				ctTableName = value + "_CT";
			}
		}

		public string Name { get; set; }

		public string Description { get; set; }

		public string KeyFormat { get; set; }

		public bool IsCustomerTable { get; set; }

		public List<SyncSchemaColumn> Columns { get; set; }

		public SyncDirection SyncDirection { get; set; }

		public string SyncFilter { get; set; }


		[BoisMember(false)]
		public string SyncTimestampQuery { get; set; }


		[BoisMember("V2")]
		public string SyncTempFilter { get; set; }

		[BoisMember("V4")]
		public bool EnableAudit { get; set; }

		/// <summary>
		/// Null means no tombstone-specific filter, so the getter falls back to SyncFilter.
		/// </summary>
		private string _tombstoneSyncFilter;

		[BoisMember(false)]
		public string TombstoneSyncFilter
		{
			get
			{
				// Assigning null later brings the SyncFilter fallback back.
				return _tombstoneSyncFilter ?? this.SyncFilter;
			}

			set
			{
				_tombstoneSyncFilter = value;
			}
		}


        [BoisMember(false)]
        public List<KeyValuePair<string,string>> ColumnValueConverters 
        {
            get
            {
                if ( _columnValueConverters != null )
                {
                    // ToList builds a new list, so editing the returned list leaves the stored
                    // converters unchanged.
                    return _columnValueConverters.ToList();
                }

                return null;
            }

            set
            {
                // ToDictionary throws ArgumentException when two pairs share a key; null clears
                // all converters.
                _columnValueConverters = value == null ? null : value.ToDictionary(v => v.Key, v => v.Value);
            }
        }



        /// <summary>
        /// Builds a select-list term for one column. With no converter, table "Asset" and column
        /// "Code" give "[Asset].[Code]". With converter "UPPER(Code)" the result is "UPPER(Code) as
        /// [Code]", and tableName is not used.
        /// </summary>
        public string ConvertColumnValue( string tableName, string columnName )
        {
            if ( _columnValueConverters == null || !_columnValueConverters.ContainsKey(columnName) )
            {
                return "[" + tableName + "].[" + columnName + "]";
            }

            return _columnValueConverters[columnName] + " as [" + columnName + "]";
        }

        [BoisMember(false)]
		public string AdditionalSyncSelectColumns { get; set; }

		[BoisMember(false)]
		public string AdditionalTombstoneSyncSelectColumns { get; set; }

		[BoisMember(false)]
		public string AdditionalSyncFilterJoins { get; set; }

		[BoisMember(false)]
		public string AdditionalTombstoneSyncFilterJoins { get; set; }

		/// <summary>
		/// The column name test is exact and case-sensitive, so "__updatetimestamp" does not count.
		/// </summary>
		public bool ChangeTrackingEnabled { get { return this.Columns.Any( s => s.ColumnName == "__UpdateTimestamp" ); } }

		/// <summary>
		/// A new list is built on every read, so changes to it don't reach Columns.
		/// </summary>
		public List<SyncSchemaColumn> PrimaryKeyColumns { get { return this.Columns.Where( s => s.IsPrimaryKey ).ToList(); } }

		public List<SyncSchemaColumn> NonPrimaryKeyColumns { get { return this.Columns.Where( s => !s.IsPrimaryKey ).ToList(); } }

		public bool HasColumn( string columnName )
		{
			return this.Columns.Any( c => c.ColumnName == columnName );
		}

		/// <summary>
		/// Returns null when no column matches. SingleOrDefault throws when two or more match, and
		/// that exception is rethrown with the table id and name added.
		/// </summary>
		public SyncSchemaColumn GetColumn( string columnName )
		{
            try
            {
                return this.Columns.SingleOrDefault(c => c.ColumnName == columnName);
            }
            catch (InvalidOperationException e)
            {
                throw new InvalidOperationException(string.Format("Duplicate column {0} found for Table {1} - {2}", columnName, TableId, TableName), e);
            }
		}

		public string FriendlyTableName
		{
			get
			{
				// The cached value is not cleared when TableName is later changed.
				if ( friendlyTableName != null )
				{
					return friendlyTableName;
				}

				// Null is treated as empty and falls through to "No Name"; ToLowerInvariant makes
				// the listed cases match in any letter case.
				switch ((this.TableName ?? string.Empty).ToLowerInvariant())
				{
					case "look-up":
					case "lookup":
                    case "lookupex":
						friendlyTableName = "Lookups";
						break;
					case "subsystem":
						friendlyTableName = "Subsystems";
						break;
					case "projectsubsystemtype":
						friendlyTableName = "Project Subsystem Types";
						break;
					case "subsystemtype":
						friendlyTableName = "Subsystem Types";
						break;
					case "hierarchy":
						friendlyTableName = "Hierarchies";
						break;
					case "imagesstore":
						friendlyTableName = "Images";
						break;
					case "stockissued":
						friendlyTableName = "Stock Issues";
						break;
					case "buildinglifecyclesurveydata":
						friendlyTableName = "Building Lifecycle Survey Data";
						break;
					case "buildinglifecyclecosts":
						friendlyTableName = "Building Lifecycle Costs";
						break;
					case "maintenancefrequency":
						friendlyTableName = "Maintenance Frequency";
						break;
					case "operationalstatus":
						friendlyTableName = "Operational States";
						break;
					case "workorderstatus":
						friendlyTableName = "Work Order States";
						break;
					case "workorderhistory":
						friendlyTableName = "Work Order History";
						break;
					default:
						if ( string.IsNullOrWhiteSpace( this.TableName ) )
						{
							friendlyTableName = "No Name";
						}
						else
						{
							friendlyTableName = this.TableName;
							// Substring(9) removes exactly the nine-character prefix.
							if ( friendlyTableName.StartsWith( "velvobex_" ) )
							{
								friendlyTableName = friendlyTableName.Substring( 9 );
							}

							var sb = new System.Text.StringBuilder();
							foreach ( var c in friendlyTableName )
							{
								// A space goes before every uppercase letter except the first
								// character, so "velvobex_WorkOrderItem" becomes "Work Order
								// Items" and "ABC" becomes "A B Cs".
								if ( char.IsUpper( c ) && sb.Length > 0 )
								{
									sb.Append( ' ' );
								}
								sb.Append( c );
							}

							friendlyTableName = sb.Append( "s" ).ToString();
						}
						break;
				}

				return friendlyTableName;
			}
		}

		/// <summary>
		/// Same as GetColumn, so it returns null for an unknown name.
		/// </summary>
		public SyncSchemaColumn this[ string columnName ]
		{
			get { return GetColumn( columnName ); }
		}

		public override string ToString()
		{
			return this.TableName;
		}

		/// <summary>
		/// The key column is inserted at position 0 with PrimaryKeyOrdinal 1 and no check for an
		/// existing key column. Each column copies TableName when it is created, so renaming the
		/// table later leaves existing columns with the old name.
		/// </summary>
		public SyncSchemaColumn AddPrimaryKey( string columnName )
		{
			var retval = new SyncSchemaColumn
			{
				ColumnName = columnName,
				DataType = "uniqueidentifier",
				DefaultValue = "newid()",
				MaxLength = default(int?),
				Precision = default( int? ),
				Scale = default( int? ),
				PrimaryKeyOrdinal = 1,
				IsNullable = false,
				TableName = TableName
			};
			this.Columns.Insert( 0, retval );
			return retval;
		}

		/// <summary>
		/// The AddColumn overloads append without checking for duplicates, and a duplicate name
		/// later makes GetColumn throw.
		/// </summary>
		public SyncSchemaColumn AddColumn( string columnName, string dataType, int length, bool isNullable )
		{
			var retval = new SyncSchemaColumn
			{
				ColumnName = columnName,
				DataType = dataType,
				MaxLength = length,
				Precision = default( int? ),
				Scale = default( int? ),
				IsNullable = isNullable,
				TableName = TableName
			};
			this.Columns.Add( retval );
			return retval;
		}


		public SyncSchemaColumn AddColumn( string columnName, string dataType, string defaultExpression, bool isNullable )
		{
			var retval = new SyncSchemaColumn
			{
				ColumnName = columnName,
				DataType = dataType,
				DefaultValue = defaultExpression,
				Precision = default( int? ),
				Scale = default( int? ),
				IsNullable = isNullable,
				TableName = TableName
			};
			this.Columns.Add( retval );
			return retval;
		}

		public SyncSchemaColumn AddColumn( string columnName, string dataType, bool isNullable )
		{
			var retval = new SyncSchemaColumn
			{
				ColumnName = columnName,
				DataType = dataType,
				Precision = default( int? ),
				Scale = default( int? ),
				IsNullable = isNullable,
				TableName = TableName
			};
			this.Columns.Add( retval );
			return retval;
		}

		/// <summary>
		/// Computed columns are stored as sql_variant and not nullable.
		/// </summary>
		public SyncSchemaColumn AddComputedColumn( string columnName, string expression )
		{
			var retval = new SyncSchemaColumn
			{
				ColumnName = columnName,
				DataType = "sql_variant",
				Precision = default( int? ),
				Scale = default( int? ),
				IsNullable = false,
				IsComputed = true,
				ComputedExpression = expression,
				TableName = TableName
			};


			// Only a computed column of the same name blocks the add; a plain column with that
			// name does not. When the add is skipped, the returned object is not in Columns.
			if( !this.Columns.Any( c => c.IsComputed && c.ColumnName == columnName ) )
			{
				this.Columns.Add( retval );
			}
			return retval;
		}

		public SyncSchemaColumn AddColumn( string columnName, string dataType, int length, string defaultExpression, bool isNullable )
		{
			var retval = new SyncSchemaColumn
			{
				ColumnName = columnName,
				DataType = dataType,
				DefaultValue = defaultExpression,
				MaxLength = length,
				Precision = default( int? ),
				Scale = default( int? ),
				IsNullable = isNullable,
				TableName = TableName
			};
			this.Columns.Add( retval );
			return retval;
		}


		/// <summary>
		/// Exact, case-sensitive match against the base, Raw and _CT names.
		/// </summary>
		public bool IsTableForName( string tableName )
		{
			return TableName == tableName || rawTableName == tableName || ctTableName == tableName;
		}
	}

	/// <summary>
	/// Pairs a table name with its SyncState and whether the table is on its first sync; ToString
	/// gives, for example, "Asset: &lt;state&gt;, IsFirstSync: True".
	/// </summary>
	public class SyncTableState
	{
		public string TableName { get; set; }
		public SyncState State { get; set; }
		public bool IsFirstSync { get; set; }

		public override string ToString()
		{
			return $"{TableName}: {State}, IsFirstSync: {IsFirstSync}";
		}
	}

	/// <summary>
	/// Links a device identifier and push token to the names of the tables it subscribes to.
	/// </summary>
	public class SyncSubscription
	{
		public Guid DeviceIdentifier { get; set; }
		public string PushToken { get; set; }
		public string[] Tables { get; set; }
	}

	/// <summary>
	/// This data is sent as a part of the SyncData record as a markers to indicate
	/// how far along the server or the client is in the synchronization with a particular device.
	/// 
	/// In some conditions a device may deem it necessary to go backwards for one or more tables in
	/// order to obtain newly fixed data (For example, if a device has received some corrupt data or is recovering from a 
	/// different backup).
	/// </summary>
	[DataContract( Namespace = "" )]
	public class SyncTableData
	{
		/// <summary>
		/// EmitDefaultValue = false leaves null names and zero versions out of the serialized data,
		/// so a missing value reads back as its default.
		/// </summary>
		[DataMember( EmitDefaultValue = false )]
		public string TableName { get; set; }
		[DataMember( EmitDefaultValue = false )]
		public long InsertVersion { get; set; } = 0;
		[DataMember( EmitDefaultValue = false )]
		public long UpdateVersion { get; set; } = 0;
		[DataMember( EmitDefaultValue = false )]
		public long DeleteVersion { get; set; } = 0;

		/// <summary>
		/// For example "Asset I(5) U(3) D(0)".
		/// </summary>
		public override string ToString()
		{
			return $"{TableName} I({InsertVersion}) U({UpdateVersion}) D({DeleteVersion})";
		}
	}
}
