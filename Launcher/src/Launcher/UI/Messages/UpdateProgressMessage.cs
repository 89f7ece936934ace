namespace Launcher.UI.Messages;

public class UpdateProgressMessage : MessageBase
{
    /// <summary>
    /// A negative Percent makes ProgressIndeterminateConverter return true, which means
    /// indeterminate progress. Step has no initializer and is null unless set.
    /// </summary>
    public double Percent { get; init; }
    public string Step { get; init; }
    /// <summary>Bytes already downloaded in the download phase.</summary>
    public long DownloadedBytes { get; init; }
    /// <summary>Total bytes to download in the download phase.</summary>
    public long TotalBytes { get; init; }
    /// <summary>Download speed in bytes/second.</summary>
    public long SpeedBytesPerSecond { get; init; }
    /// <summary>Estimated seconds remaining.</summary>
    public int EtaSeconds { get; init; }

    public UpdateProgressMessage()
    {
        
    }
}
