namespace TViewService;

public class TViewTV2DeviceInformation
{
    /// <summary>
    /// Both parts start null and are assigned separately after each reply is parsed.
    /// </summary>
    public TViewTV2DeviceHeader Header { get; set; }    // Configuration time info
    public TViewTV2DeviceDetail Detail { get; set; }    // Current sensors

    public TViewTV2DeviceInformation() { }
}
