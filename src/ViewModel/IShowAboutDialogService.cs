/*
 * Abstraction for showing an about dialog; Show takes no arguments and returns nothing.
 */
namespace SolmeRen.ViewModel
{
    public interface IShowAboutDialogService
    {
        void Show();
    }
}
