/*
 * Two patterns for presenting validation messages: as plain text or as a summary.
 */
namespace TorviVia.Web.Controls.Validation
{
    public enum ValidationMessagePattern
    {
        AsText,
        AsSummary
    }
}
