/// <summary>
/// Bit flags that combine with OR. Bit 3 is skipped, so Triangle is 1 &lt;&lt; 4. Status needs 1u
/// &lt;&lt; 31 because a signed shift would not fit the uint base type.
/// </summary>
internal enum EffectCapabilityFlags : uint {
    /// <summary>
    /// Constant Force
    /// </summary>
    ConstantForce = 1 << 0,
    /// <summary>
    /// Ramp Force
    /// </summary>
    RampForce = 1 << 1,
    /// <summary>
    /// Square Wave
    /// </summary>
    Square = 1 << 2,
    /// <summary>
    /// Triangle Wave
    /// </summary>
    Triangle = 1 << 4,
    /// <summary>
    /// Sawtooth Wave Up
    /// </summary>
    SawtoothUp = 1 << 5,
    /// <summary>
    /// Sawtooth Wave Down
    /// </summary>
    SawtoothDown = 1 << 6,
    /// <summary>
    /// Spring
    /// </summary>
    Spring = 1 << 7,
    /// <summary>
    /// Damper
    /// </summary>
    Damper = 1 << 8,
    /// <summary>
    /// Inertia
    /// </summary>
    Inertia = 1 << 9,
    /// <summary>
    /// Friction
    /// </summary>
    Friction = 1 << 10,
    /// <summary>
    /// Custom Force
    /// </summary>
    CustomForce = 1 << 11,
    /// <summary>
    /// Status
    /// </summary>
    Status = 1u << 31,
}
