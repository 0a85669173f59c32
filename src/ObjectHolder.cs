/// <summary>
/// Wraps one object reference in a value type.
/// </summary>
internal struct ObjectHolder
{
    public object Reference;
}
