/*
 * Declares report creation and two RenderRawEmail overloads, which take the report as a file path
 * or a stream, with optional parameters.
 */
using Velvobex.Portable.Database;
using System.IO;

namespace Velvobex.Portable.Services
{
    public interface IReportService
    {
        IReport CreateReport();

        string RenderRawEmail(string subject, Email fromAddress, string reportPath, Email toAddress, object parms = null);

        string RenderRawEmail(string subject, Email fromAddress, Stream reportStream, Email toAddress, object parms = null);
    }
}
