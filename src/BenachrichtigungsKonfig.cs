using System.Text.Json.Serialization;

namespace FenvaRix;

/// <summary>
/// Der nicht geheime Teil der Benachrichtigungs-Einstellungen.
/// </summary>
public sealed class BenachrichtigungsKonfig
{
    /// <summary>Die Chat-ID für Telegram-Nachrichten; als Zahl oder als Text lesbar.</summary>
    [JsonConverter(typeof(ZahlOderText))]
    public string TelegramChatId { get; set; } = "";
}
