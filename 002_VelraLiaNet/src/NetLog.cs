namespace VelraLia.Net {
  /// <summary>Logging hooks for the network code; the host app may replace them.</summary>
  public static class NetLog {
    /// <summary>
    /// Callers read these fields on every call, so a replacement takes effect at once.
    /// </summary>
    public static System.Action<string> Info = (s) => System.Console.WriteLine(s);
    public static System.Action<string> Warn = (s) => System.Console.WriteLine("WARN " + s);
  }
}
