namespace WelroRo.Client;

/// <summary>Importance of a diagnostic line, low to high (doc §E8.6, §15.9).</summary>
public enum ClientLogLevel { Off, Error, Warning, Info, Debug, Trace }
