/// <summary>
/// Three-way stick position encoded as its sign: -1, 0 or +1.
/// </summary>
internal enum StickIndex {
    Negative = -1,
    Center = 0,
    Positive = 1,
}
