namespace TelviVia.Agent.Scripts;

public enum ScriptType
{
    Bash,
    Shell
}

public class ScriptExecutorInput
{
    /// <summary>
    /// Run as the logged-on user rather than as this process's user.
    /// </summary>
    public bool Impersonate { get; set; }

    public string Key { get; set; }

    public string Script { get; set; }

    public ScriptType ScriptType { get; set; }

    /// <summary>
    /// Zero means no time limit.
    /// </summary>
    public TimeSpan Timeout { get; set; }
}
