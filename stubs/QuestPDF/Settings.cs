// Stands in for QuestPDF (not served here): global settings. The licence value is only stored.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    public static LicenseType? License { get; set; }
}
