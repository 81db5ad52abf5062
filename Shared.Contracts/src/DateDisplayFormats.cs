namespace Shared.Contracts;

/// <summary>C05: Kullanıcı metni / rapor; ISO <c>o</c> / <c>yyyy-MM-dd</c> Json & iş verisine dokunmaz.</summary>
public static class DateDisplayFormats
{
    /// <summary>
    /// Only for text shown to users; stored data and JSON keep ISO formats.
    /// </summary>
    public const string Date = "dd/MM/yyyy";
    public const string DateTime = "dd/MM/yyyy HH:mm:ss";
    public const string DateTimeMinutes = "dd/MM/yyyy HH:mm";
}
