namespace Curvea.Core.Printing
{
    /// <summary>
    /// Shows a written report; the platform registers its implementation with the DependencyService.
    /// </summary>
    public interface IReportViewer
    {
        void openPDF(string filePath);
    }
}
