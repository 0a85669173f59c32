using System;

internal interface IUpdatableResource : IDisposable
{
    int Order { get; }

    void Update();
}
