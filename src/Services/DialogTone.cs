/*
 * Four severity levels that a dialog can be shown with.
 */
namespace GardeLia.SystemCare.Services
{
    public enum DialogTone
    {
        Info,
        Success,
        Warning,
        Danger
    }
}
