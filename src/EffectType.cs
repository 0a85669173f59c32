/// <summary>
/// Types of FF Effects
/// </summary>
internal enum EffectType : uint {
    /// <summary>
    /// No member has value 0, so default(EffectType) matches none of them.
    /// </summary>
    Constant = 1,
    Ramp = 2
}
