/// <summary>
/// Flags passed to FFEffectStart together with the iteration count.
/// </summary>
internal enum EffectStartFlags : uint {
    Once    = 0x00000001,
    Repeat  = 0x80000000
}
