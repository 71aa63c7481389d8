namespace AlleVio.Tools;

/// <summary>
/// Geplante IDE-Werkzeuge (UI-Automation, ADB) mit stabilen Schnittstellen.
/// Sie sind sichtbar, beschreibbar und berechtigbar, aber noch nicht verfügbar.
/// </summary>
public static class PlannedTools
{
    /// <summary>
    /// Every id here must contain a dot, or P fails when the type is first used.
    /// </summary>
    public static IReadOnlyList<ToolDescriptor> All { get; } =
    [
        P("adb.devices", "Verbundene Android-Geräte auflisten.", ToolAccess.Read),
        P("adb.shell", "Shell-Befehl auf einem Gerät ausführen.", ToolAccess.Dangerous),
        P("adb.install", "APK auf einem Gerät installieren.", ToolAccess.Dangerous),
        P("adb.logcat", "Logcat-Ausgabe eines Geräts lesen.", ToolAccess.Read),
        P("desktop.screenshot", "Bildschirmfoto des Desktops oder eines Fensters.", ToolAccess.Read),
        P("desktop.windows", "Offene Fenster auflisten.", ToolAccess.Read),
        P("desktop.click", "Mausklick an einer Position oder auf ein Element.", ToolAccess.Dangerous),
        P("desktop.type", "Text über die Tastatur eingeben.", ToolAccess.Dangerous),
        P("desktop.keypress", "Taste oder Tastenkombination senden.", ToolAccess.Dangerous),
    ];

    /// <summary>
    /// The service id is the text before the first dot and the protocol name uses "_" in place of
    /// dots, e.g. "adb.shell" gives "adb" and "adb_shell".
    /// </summary>
    private static ToolDescriptor P(string id, string description, ToolAccess access) => new()
    {
        ToolId = id,
        ServiceId = id[..id.IndexOf('.')],
        ProtocolName = id.Replace('.', '_'),
        Description = description,
        Access = access,
        Availability = ToolAvailability.Planned,
        Timeout = TimeSpan.FromSeconds(60),
    };
}
