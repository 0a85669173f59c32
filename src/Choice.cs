/// <summary>
/// Marks one of two options or neither; an unset Choice defaults to None, which is 0.
/// </summary>
internal enum Choice : int {
    None,
    First,
    Second,
}
