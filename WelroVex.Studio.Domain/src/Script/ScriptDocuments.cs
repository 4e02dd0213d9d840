namespace WelroVex.Studio.Domain.Script;

/// <summary>Whether a script part holds reported content ("เนื้อหา"/Content) or a Choreo/prompt block.</summary>
public enum ScriptPartKind
{
    /// <summary>ข้อมูล — reported content.</summary>
    Content = 0,

    /// <summary>Choreo "เหตุการณ์" block.</summary>
    Cho = 1,
}

/// <summary>How a script cycle ends: loop to the start, or stop after the last part.</summary>
public enum ScriptEndBehavior
{
    /// <summary>
    /// Loop is the first member, so an unset or default ScriptEndBehavior means loop.
    /// </summary>
    Loop,
    Stop,
}
