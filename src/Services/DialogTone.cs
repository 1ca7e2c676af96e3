using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using GardeLia.SystemCare.Models;

namespace GardeLia.SystemCare.Services
{
    /// <summary>
    /// Severity levels for dialogs, from neutral information to danger.
    /// </summary>
    public enum DialogTone
    {
        Info,
        Success,
        Warning,
        Danger
    }
}
