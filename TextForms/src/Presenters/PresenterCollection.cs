namespace TextForms.Presenters;

using System;
using System.Collections.Generic;
using System.Windows.Forms;

/// <summary>Custom container presenters supplied at environment startup; lookup walks the control's
/// type hierarchy.</summary>
public sealed class PresenterCollection
{
    private readonly Dictionary<Type, Func<ControlPresenter>> factories = [];

    /// <summary>Registers a custom presenter for <typeparamref name="TControl"/>, replacing an earlier
    /// registration for the same (exact) control type.</summary>
    public void Register<TControl>(Func<ControlPresenter> factory)
        where TControl : Control
    {
        ArgumentNullException.ThrowIfNull(factory);
        factories[typeof(TControl)] = factory;
    }

    /// <summary>Registers a custom presenter for <typeparamref name="TControl"/> unless the type
    /// already has one.</summary>
    /// <returns><see langword="true"/> when the presenter was registered.</returns>
    public bool TryRegister<TControl>(Func<ControlPresenter> factory)
        where TControl : Control
    {
        ArgumentNullException.ThrowIfNull(factory);
        return factories.TryAdd(typeof(TControl), factory);
    }

    internal Dictionary<Type, Func<ControlPresenter>> Snapshot()
    {
        return new(factories);
    }
}
