/*
 * Dialog view model that loads the single resource row whose ResourceId equals the first
 * navigation parameter.
 */
using Autofac;
using Velvobex.Portable.Models;
using Velvobex.Portable.ViewModel;

namespace Velvobex.Portable.Model.ViewModel
{
    public class ReportDialogViewModel : UpdateableDialogViewModel<Resource>
    {
        public ReportDialogViewModel(ILifetimeScope lifetime)
            : base(lifetime)
        {
        }

        public override string TableName
        {
            get { return "velvobex_Resource"; }
        }

        protected override Velvobex.Portable.Query.DBSelectQuery GetQueryForDataSource()
        {
            // The id is bound as a query parameter instead of being joined into the query text.
            var query = EntityRepository.GetQueryForTable(TableName);
            query.Where(Velvobex.Portable.Query.DBField.Field("ResourceId"), Velvobex.Portable.Query.Compare.Equals,
                        Velvobex.Portable.Query.DBParam.ParamWithValue(Parameters[0]));
            return query;
        }

        public object ReportViewer { get; set; }
    }
}
