/*
 * Resolves a stored key into an entity row, or one of its columns, using a converter parameter of
 * the form "Table,KeyColumn,Column". Convert queries the table for the row whose key column equals
 * the value, and builds an empty new row when none matches. ConvertBack reads the key column back
 * out of an Entity. The three parameter helpers each split the parameter by comma on every call.
 */
using System;
using System.Globalization;
using System.Linq;
using Autofac;
using Velvobex.Portable.Database;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Converters
{
	public class EntityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            if (value == null)
                return null;

            // A string that parses as a Guid is compared as a Guid; any other string is queried as
            // given.
            if (value is string)
                if (Guid.TryParse((string)value, out Guid guidValue))
                    value = guidValue;

			using (var context = Bootstrapper.Container.Resolve<IEntityConnection>())
			{
				var repo = Bootstrapper.Container.Resolve<IEntityRepository>();
				var results = context
                    .ExecuteEntities(repo
                        .GetQueryForTable(GetTableFromParameter(parameter))
                        .Where(DBField.Field(GetTableFromParameter(parameter), GetPrimaryKeyFromParameter(parameter)), Compare.Equal, DBParam.ParamWithValue(value))
                    );

				var result = results.FirstOrDefault();
				if (result == null)
				{
					// With no match, a new row is added to the results and its key is cleared, so
					// the binding gets an empty entity instead of null.
					result = results.AddNew();
					result[GetPrimaryKeyFromParameter(parameter)] = null;
				}
				var columnValue = GetColumnValue(parameter);
				if (!string.IsNullOrEmpty(columnValue))
				{
					return result[columnValue];
				}
				return result;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var entity = value as Entity;
			if (entity != null)
			{
				return entity[GetPrimaryKeyFromParameter(parameter)];
			}
			return null;
		}

		private string GetPrimaryKeyFromParameter(object param)
		{
			// For example, "Customer,,Name" has an empty second part, so the key falls back to
			// "Id".
			var parameters = param.ToString().Split(',');
			if (parameters.Length > 1)
			{
				if (!string.IsNullOrEmpty(parameters[1]))
				{
					return parameters[1];
				}
				return "Id";
			}
			return "Id";
		}

		private string GetColumnValue(object param)
		{
			var parameters = param.ToString().Split(',');
			if (parameters.Length > 2)
			{
				return parameters[2];
			}
			return null;
		}

		private string GetTableFromParameter(object param)
		{
			var parameters = param.ToString().Split(',');
			if (parameters.Length >= 1)
			{
				return parameters[0];
			}
			return "";
		}
	}
}
