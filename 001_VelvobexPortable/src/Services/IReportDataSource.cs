/*
 * Declares a report data source with a settable command and a read-only name: it adds typed
 * columns, optionally aliased, and parameters, and returns expression strings for a column, a
 * custom form or an equality test.
 */
using System;

namespace Velvobex.Portable.Services
{
    public interface IReportDataSource
    {
        string Command { get; set; }
        string Name { get; }

        IReportColumn AddColumn(string name, Type columnType);
        void AddParameter(string name, Type parameterType, string expression);
        IReportColumn AddColumn(string name, string aliasName, Type columnType);
        string GetColumn(string columnName);
        string GetExpression(string columnName);
        string GetCustomExpression(string columnName, string customExpression);
        string GetEqualityExpression(string columnName, string value);
    }
}
