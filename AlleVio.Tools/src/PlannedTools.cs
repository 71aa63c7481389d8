namespace AlleVio.Tools;

/// <summary>
/// Geplante IDE-Werkzeuge (UI-Automation, ADB) mit stabilen Schnittstellen.
/// Sie sind sichtbar, beschreibbar und berechtigbar, aber noch nicht verfügbar.
/// </summary>
public static class PlannedTools
{
    /// <summary>
    /// Every id here must contain a dot, or Planned fails when the type is first used.
    /// </summary>
    public static IReadOnlyList<ToolDescriptor> All { get; } =
    [
        Planned("adb.devices", "Verbundene Android-Geräte auflisten.", ToolAccess.Read),
        Planned("adb.shell", "Shell-Befehl auf einem Gerät ausführen.", ToolAccess.Dangerous),
        Planned("adb.install", "APK auf einem Gerät installieren.", ToolAccess.Dangerous),
        Planned("adb.logcat", "Logcat-Ausgabe eines Geräts lesen.", ToolAccess.Read),
        Planned("desktop.screenshot", "Bildschirmfoto des Desktops oder eines Fensters.", ToolAccess.Read),
        Planned("desktop.windows", "Offene Fenster auflisten.", ToolAccess.Read),
        Planned("desktop.click", "Mausklick an einer Position oder auf ein Element.", ToolAccess.Dangerous),
        Planned("desktop.type", "Text über die Tastatur eingeben.", ToolAccess.Dangerous),
        Planned("desktop.keypress", "Taste oder Tastenkombination senden.", ToolAccess.Dangerous),
    ];

    /// <summary>
    /// The service id is the text before the first dot and the protocol name uses "_" in place of
    /// dots, e.g. "adb.shell" gives "adb" and "adb_shell".
    /// </summary>
    private static ToolDescriptor Planned(string id, string description, ToolAccess access) => new()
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
