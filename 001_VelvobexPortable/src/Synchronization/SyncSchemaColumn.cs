/*
 * Describes one column of a synchronized table and turns its SQL type name into CLR behaviour. The
 * DataType string drives parallel mappings: CastValue converts incoming values, DbType and ClrType
 * report the matching types, and AssertValue checks values against ClrType without converting
 * them. Derived flags classify the column as key, parent reference, timestamp, read-only, dynamic
 * or document from the serialized fields. Serialized members omit default values, so false, zero
 * and null fields are left out of the payload.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Runtime.Serialization;
using Velvobex.Portable.Database;
using Velvobex.Portable.Models;
using Velvobex.Portable.Query;
using Velvobex.Portable.Serialization;

namespace Velvobex.Portable.Synchronization
{
	[DataContract(Namespace = "")]
	public class SyncSchemaColumn
	{
		[DataMember(EmitDefaultValue = false)]
		public string TableName { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string ColumnName { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string DataType { get; set; }


		[DataMember(EmitDefaultValue = false)]
		public int? MaxLength { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public int? Precision { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public int? Scale { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public int? PrimaryKeyOrdinal { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string Description { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string DefaultValue { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public string InternalDataType { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public bool IsDefaultValueExpression { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public SyncConflictRule ConflictRule { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public bool IsCustomerColumn { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public bool IsNullable { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public bool IsIndexed { get; set; }

		[DataMember(EmitDefaultValue = false)]
		public Guid? ReferenceTableId { get; set; }

		[BoisMember("V2")]
		[DataMember(EmitDefaultValue = false)]
		public bool IsCustom { get; set; }

		[BoisMember("V2")]
		[DataMember(EmitDefaultValue = false)]
		public ColumnRelationship Relationship { get; set; }

		[BoisMember("V3")]
		[DataMember(EmitDefaultValue = false)]
		public bool IsComputed { get; set; }

		[BoisMember("V3")]
		[DataMember(EmitDefaultValue = false)]
		public string ComputedExpression { get; set; }


		/// <summary>
		/// A column is a key exactly when it has an ordinal; ordinal 0 still counts, because only
		/// null means no key.
		/// </summary>
		public bool IsPrimaryKey => PrimaryKeyOrdinal != null;
		/// <summary>
		/// True only for a Parent relationship whose internal type is ONE in any letter case with a
		/// reference table set, or that is a dynamic one.
		/// </summary>
		public bool IsParent => Relationship == ColumnRelationship.Parent && ((InternalDataType.ToUpper() == "ONE" && ReferenceTableId != null) || IsDynamicOne);
		/// <summary>
		/// A binary column counts as a timestamp only at length 8, so binary with MaxLength 16 does
		/// not.
		/// </summary>
		public bool IsTimeStamp => DataType == "timestamp" || (DataType == "binary" && MaxLength == 8);

		[BoisMember("V5")]
		public bool AuditOnCreation { get; set; }
		/// <summary>
		/// Timestamp and computed columns are both reported read-only.
		/// </summary>
		public bool IsReadOnly => IsTimeStamp || IsComputed;
		/// <summary>
		/// These are exact, case-sensitive matches, unlike the ONE test in IsParent, which
		/// upper-cases first.
		/// </summary>
		public bool IsDynamicOne => InternalDataType == "DynamicOne" || InternalDataType == "DynamicOneText";
		public bool IsDocument => InternalDataType == "Document";

		/// <summary>
		/// Converts a raw value to the CLR form for DataType by testing type names in a fixed
		/// order. Null stays null, and type names not listed here return the value unchanged.
		/// </summary>
		public object CastValue(object value)
		{
			if (value == null)
				return null;

			// Text types come first, so any non-null value becomes its ToString text, e.g. the
			// integer 42 becomes "42", and blank strings are kept.
			if (DataType == "nvarchar" || DataType == "char" || DataType == "ntext")
				return value.ToString();

			// For every other type, an empty or whitespace string means no value, e.g. "  " for an
			// int column yields null.
			if (value is string && string.IsNullOrWhiteSpace((string)value))
				return null;

			try
			{
				if (DataType == "decimal")
					return Convert.ToDecimal(value);

				if (DataType == "int")
					return Convert.ToInt32(value);

				if (DataType == "bit")
					return Convert.ToBoolean(value);

				if (DataType == "bigint" || DataType == "timestamp" || (DataType == "binary" && MaxLength == 8))
				{
					// Bytes are reversed before BitConverter, reading them as big-endian on a
					// little-endian machine: bytes 00 00 00 00 00 00 00 01 give 1. Fewer than
					// eight bytes throw, and the catch returns null.
					if (value is byte[])
						return BitConverter.ToInt64(((byte[])value).Reverse().ToArray(), 0);

					return Convert.ToInt64(value);
				}

				if (DataType == "uniqueidentifier")
					return Guid.Parse(value.ToString());

				// The value is taken as a tick count added to the minimum DateTime, so
				// 864000000000 ticks gives exactly one day past it.
				if (DataType == "datetime")
					return new DateTime(1, 1, 1).AddTicks(Convert.ToInt64(value));

				if (DataType == "datetimeoffset")
				{
					// The round-trip "O" format under the invariant culture is tried first, then
					// the culture-sensitive Parse, whose failure the catch turns into null.
					if (DateTimeOffset.TryParseExact(value.ToString(), "O",
							  CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dateTimeValue))
						return dateTimeValue;

					return DateTimeOffset.Parse(value.ToString());
				}

				// Binary types pass through unchanged, as do unlisted types at the end.
				if (DataType == "image" || DataType == "varbinary")
					return value;
			}
			catch (Exception)
			{
				// Any conversion error, such as "abc" or 3000000000 for an int column, yields null
				// rather than an exception.
				return null;
			}

			return value;
		}

		public override string ToString()
		{
			return $"{ColumnName} {DataType}({MaxLength})";
		}

		/// <summary>
		/// Uses the same type-name branches as CastValue; sql_variant and unknown names fall back
		/// to String.
		/// </summary>
		public DbType DbType
		{
			get
			{
				if (DataType == "nvarchar" || DataType == "char" || DataType == "ntext")
					return DbType.String;

				if (DataType == "decimal")
					return DbType.Decimal;

				if (DataType == "int")
					return DbType.Int32;

				if (DataType == "bit")
					return DbType.Boolean;

				if (DataType == "bigint" || DataType == "timestamp" || (DataType == "binary" && MaxLength == 8))
					return DbType.Int64;

				if (DataType == "uniqueidentifier")
					return DbType.Guid;

				if (DataType == "datetime")
					return DbType.DateTime;

				if (DataType == "datetimeoffset")
					return DbType.DateTimeOffset;

				if (DataType == "image" || DataType == "varbinary")
					return DbType.Binary;

				return DbType.String;
			}
		}

		/// <summary>
		/// Matches DbType except that sql_variant maps to object; unknown names still give string.
		/// </summary>
		public Type ClrType
		{
			get
			{
				if (DataType == "nvarchar" || DataType == "char" || DataType == "ntext")
					return typeof(string);

				if (DataType == "decimal")
					return typeof(decimal);

				if (DataType == "int")
					return typeof(int);

				if (DataType == "bit")
					return typeof(bool);

				if (DataType == "bigint" || DataType == "timestamp" || (DataType == "binary" && MaxLength == 8))
					return typeof(long);

				if (DataType == "uniqueidentifier")
					return typeof(Guid);

				if (DataType == "datetime")
					return typeof(DateTime);

				if (DataType == "sql_variant")
					// Supported types for SQL_VARIANT can be bigint, binary, bit, char, datetime,
					// decimal, int, money, nchar, numeric, nvarchar, real, smalldatetime, smallint,
					// smallmoney, sysname, tinyint, uniqueidentifier, varbinary, and varchar.
					return typeof(object);

				if (DataType == "datetimeoffset")
					return typeof(DateTimeOffset);

				if (DataType == "image" || DataType == "varbinary")
					return typeof(byte[]);

				return typeof(string);
			}
		}

		/// <summary>
		/// Sets the flag and returns this same column so calls can be chained.
		/// </summary>
		public SyncSchemaColumn Indexed(bool isIndexed)
		{
			IsIndexed = isIndexed;
			return this;
		}

		/// <summary>
		/// Validates without converting: it throws InvalidOperationException when a value cannot
		/// stand for ClrType, and checks string length. Types with no check here, such as DateTime,
		/// Guid-free binary or object, always pass, and null always passes.
		/// </summary>
		public void AssertValue(object value)
		{
			if (value == null)
				// quite natural for re-initializing a table
				return;

			// strict assertion (no coersion)
			bool assertBool;
			// A bool column accepts a bool, any long, int, short or byte, or text that
			// bool.TryParse accepts such as "True"; the string "1" throws.
			if (ClrType == typeof(bool) && !(value is bool) && !(value is long) && !(value is int) && !(value is short) && !(value is byte) && !bool.TryParse(value.ToString(), out assertBool))
				throw new InvalidOperationException(string.Format("Column {0} is boolean but value '{1}' cannot be converted to bool.", ColumnName, value.ToString()));

			decimal assertDecimal;
			// Non-decimal values are tested through their text with the current culture, so the
			// int 5 passes while "1,5" depends on the culture.
			if (ClrType == typeof(decimal) && !(value is decimal) && !(decimal.TryParse(value.ToString(), out assertDecimal)))
				throw new InvalidOperationException(string.Format("Column {0} is decimal but value '{1}' cannot be converted to decimal.", ColumnName, value.ToString()));

			int assertInt;
			// A long such as 5L passes via its text "5", but 3000000000 fails TryParse and throws.
			if (ClrType == typeof(int) && !(value is int) && !(int.TryParse(value.ToString(), out assertInt)))
				throw new InvalidOperationException(string.Format("Column {0} is int but value '{1}' cannot be converted to int.", ColumnName, value.ToString()));

			long assertLong;
			// An int such as 7 passes via its text; "12x" throws.
			if (ClrType == typeof(long) && !(value is long) && !(long.TryParse(value.ToString(), out assertLong)))
				throw new InvalidOperationException(string.Format("Column {0} is long but value '{1}' cannot be converted to long.", ColumnName, value.ToString()));

			Guid assertGuid;
			if (ClrType == typeof(Guid) && !(value is Guid) && !(Guid.TryParse(value.ToString(), out assertGuid)))
				throw new InvalidOperationException(string.Format("Column {0} is Guid but value '{1}' cannot be converted to Guid.", ColumnName, value.ToString()));

			// A null, zero or negative MaxLength skips the check; with MaxLength 3, "abcd" throws
			// and reports lengths 3 and 4.
			if (value is string && ClrType == typeof(string))
				if (MaxLength > 0 && ((string)value).Length > MaxLength)
					throw new InvalidOperationException(string.Format("Column {0} has exceeded string length of {1}, length {2}.", ColumnName, MaxLength, ((string)value).Length));
		}
	}
}
