/// <summary>
/// Parameterless callback with no result, invoked to signal a device attach.
/// </summary>
internal delegate void AttachedCallback();
