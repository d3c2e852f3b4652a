/*
 * Extends IViewBase with a Validate method and an IsValid result for the view.
 */
namespace TorviVia.Web
{
    public interface IViewValidator : IViewBase
    {
        bool IsValid { get; }

        void Validate();
    }
}
