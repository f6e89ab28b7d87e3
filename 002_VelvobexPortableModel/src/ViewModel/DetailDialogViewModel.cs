/*
 * Narrows a dialog's query to the single row whose id equals Parameters[0]. The non-generic class
 * fixes the entity type to Entity.
 */
using System;
using Autofac;
using Velvobex.Portable.Database;
using Velvobex.Portable.Query;
using Velvobex.Portable.UI;

namespace Velvobex.Portable.Model.ViewModel
{
    /// <summary>
    /// Detail Dialog View Model for item specified by Parameters[0]
    /// </summary>
    public class DetailDialogViewModel : DetailDialogViewModel<Entity>
    {
        public DetailDialogViewModel(ILifetimeScope lifetime)
            : base(lifetime)
        {            
        }
    }

    public abstract class DetailDialogViewModel<T> : UpdateableDialogViewModel<T> where T : class
    {
        protected DetailDialogViewModel(ILifetimeScope lifetime)
            : base(lifetime)
        {
        }

        protected override void OnApplyFilter(DBSelectQuery query)
        {
            base.OnApplyFilter(query);
            var idField = "Id";
            var tableName = TableName;
            // A script function GetIdField can override the id column, either as "Table,Field" or
            // as "Field" alone. For example, "Orders,OrderId" filters Orders.OrderId, "OrderId"
            // filters TableName.OrderId, and a blank result keeps "Id".
            if (FunctionExists("GetIdField"))
            {
                var funcField = CallFunction("GetIdField") as string;
                if (!String.IsNullOrWhiteSpace(funcField))
                {
                    var parts = funcField.Split(',');
                    if (parts.Length > 1)
                    {
                        idField = parts[1];
                        tableName = parts[0];
                    }
                    else
                    {
                        idField = funcField;
                    }
                }
            }

            // With no parameters, the compared value is null.
            query.Where(DBField.Field(tableName, idField), Compare.Equal, DBParam.ParamWithValue(Parameters.Length > 0 ? Parameters[0] : null));
        }
    }
}
