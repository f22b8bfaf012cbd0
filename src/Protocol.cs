namespace Vwp19Control
{
    /// <summary>What a single send produced.</summary>
    public enum CommandResult { Success, Failed, Timeout, NotConnected }

    /// <summary>
    /// Classifies each log entry: sent, received, error or info.
    /// </summary>
    public enum LogKind { Sent, Received, Error, Info }
}
