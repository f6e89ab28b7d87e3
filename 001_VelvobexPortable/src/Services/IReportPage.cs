/*
 * Declares a report page that adds data-bound or grouped bands, headers and a footer, exposes a
 * settable width, and measures text for layout.
 */
namespace Velvobex.Portable.Services
{
    public interface IReportPage
    {
        IReportBand AddBand(string dataSourceName, bool isRepeat);

        IReportBand AddGroupBand(string dataSourceName);

        void AddSurveyReportHeaderHeader(string text, string customerLogoColumn);

        void AddGenericHeader();

        void AddFooter();

        double Width { get; set; }

        double MeasureString(string text, string familyName, float size);
    }
}
