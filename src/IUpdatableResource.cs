/*
 * A disposable resource with an actuator count, advanced by repeated Update calls.
 */
using System;

internal interface IUpdatableResource : IDisposable
{
    int ActuatorCount { get; }

    void Update();
}
