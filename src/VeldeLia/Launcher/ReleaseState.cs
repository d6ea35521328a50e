namespace VeldeLia.Launcher;

/// <summary>Installed packages are signed and verified before a path enters state.</summary>
public sealed class InstalledRelease
{
    public string folder = null!;
    /// <summary>Exact signed envelope used to promote or repair this package after a state loss.</summary>
    public string envelope = null!;
    public int build;
    public HealthyReceipt? healthy;
}

public sealed class HealthyReceipt
{
    public int build;
    public int saveContract;
    public int pid;
    public string nonce = null!;
    public string saveRoot = null!;
    public string fingerprint = null!;
    public string catalogHash = null!;
    public long contentVersion;
    /// <summary>
    /// Set only after a valid closing receipt for the same attempt and save root.
    /// </summary>
    public bool orderly;
}

public sealed class LaunchAttempt
{
    public string folder = null!;
    public string nonce = null!;
    public string beforeFingerprint = null!;
    public string saveRoot = null!;
    /// <summary>
    /// Zero until the process starts; a value of zero or less makes the exit check fall back to a
    /// game-wide probe.
    /// </summary>
    public int pid;
    public int build;
    public DateTime started;
    /// <summary>
    /// Set when no valid acknowledgement arrived before the deadline.
    /// </summary>
    public bool failed;
}

public sealed class LauncherState
{
    /// <summary>
    /// Play launches pending before current, and previous holds the release that current replaced.
    /// </summary>
    public InstalledRelease? current, previous, pending;
    public LaunchAttempt? attempt;
    public int highestBuild;
    public string? highestDigest;
    public bool recoveryRequired;
}
