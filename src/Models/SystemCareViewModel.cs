/*
 * Language and theme choices, records for hardware info shown in sections with copyable text, and
 * an exception that pairs an update error code with guidance for the user.
 */
namespace GardeLia.SystemCare.Models
{
    public enum AppLanguage
    {
        En,
        Th
    }

    public enum AppTheme
    {
        Light,
        Dark
    }

    public sealed record HardwareInfoItem(string Label, string Value);

    public sealed record HardwareInfoSection(
        string Title,
        string Summary,
        string CopyHint,
        IReadOnlyList<HardwareInfoItem> Items,
        string CopyText);

    public sealed class UpdateException : Exception
    {
        public UpdateException(string code, string message, string? userAction = null, Exception? innerException = null)
            : base(message, innerException)
        {
            Code = code;
            // A null userAction falls back to a generic message, so the guidance part of
            // ToUserText is never empty.
            UserAction = userAction ?? "Keep using the current app and try again later.";
        }

        public string Code { get; }
        public string UserAction { get; }

        public string ToUserText()
        {
            // Puts the code and message on one line, then a blank line, then "What to do:" with
            // the guidance beneath it.
            return $"{Code}: {Message}\r\n\r\nWhat to do:\r\n{UserAction}";
        }
    }
}
