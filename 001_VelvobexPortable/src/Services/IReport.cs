/*
 * Declares a report model: pages and dashboards by index, named connections and data sources,
 * parent-child relations over matching column arrays, user variables, and saving the whole report
 * as a string.
 */
using System;

namespace Velvobex.Portable.Services
{
    public interface IReport
    {
        IReportPage GetPage(int index);
        IReportDashboard GetDashboard(int index);
        void AddConnection(string name, string connectionString);
        IReportDataSource AddDataSource(string name, string connectionString);
        void AddRelation(string name, string parentDataSource, string childDataSource, string[] parentColumns, string[] childColumns);
        void AddUserVariable(Type type, string alias, string variableName, string key, string value, bool hidden);
        string SaveToString();
    }
}
