namespace PelroTro.Diagnostics.Logging;

/// <summary>Bound from the Logging section; LogLevel is a level name, parsed by the start.</summary>
public sealed class LoggingOptions
{
    public bool EnableFileLogging { get; set; }
    public string LogLevel { get; set; } = "Information";
    public string? LogDirectory { get; set; }
    public int RetentionDays { get; set; } = 14;
    public long MaxFileSizeBytes { get; set; } = 10 * 1024 * 1024;
    public long MaxTotalSizeBytes { get; set; } = 200 * 1024 * 1024;
    public int MaintenanceIntervalMinutes { get; set; } = 60;
}
