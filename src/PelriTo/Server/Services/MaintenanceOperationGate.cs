/*
 * Holds at most one maintenance lease at a time under a lock. Enter either records and returns a
 * new lease or throws with the kind already running. Disposing the lease releases the gate, and
 * IsActive reports whether one is held. Phase is stored on the lease but not consulted by the
 * gate.
 */
namespace PelriTo.Server.Services;

public enum MaintenanceOperationKind
{
    Backup,
    Restore
}

public enum MaintenanceOperationPhase
{
    Running,
    Prepared
}

public sealed class MaintenanceOperationInProgressException : InvalidOperationException
{
    public MaintenanceOperationInProgressException(MaintenanceOperationKind activeKind)
        : base($"Another maintenance operation ({activeKind}) is in progress. Try again when it has finished.")
    {
        ActiveKind = activeKind;
    }

    public MaintenanceOperationKind ActiveKind { get; }
}

/// <summary>Lets one maintenance operation (backup or restore) run at a time.</summary>
public sealed class MaintenanceOperationGate
{
    private readonly object _sync = new();
    private Lease? _current;

    public bool IsActive
    {
        get
        {
            lock (_sync)
            {
                return _current is not null;
            }
        }
    }

    /// <exception cref="MaintenanceOperationInProgressException">Another lease is held.</exception>
    public Lease Enter(MaintenanceOperationKind kind, MaintenanceOperationPhase phase)
    {
        lock (_sync)
        {
            if (_current is not null)
            {
                // The exception names the kind holding the gate, not the one requested.
                throw new MaintenanceOperationInProgressException(_current.Kind);
            }

            _current = new Lease(this, kind, phase);
            return _current;
        }
    }

    private void Release(Lease lease)
    {
        lock (_sync)
        {
            // Only the current lease clears the gate, so disposing a lease twice, or disposing an
            // old lease after a new one was taken, leaves the newer lease in place.
            if (ReferenceEquals(_current, lease))
            {
                _current = null;
            }
        }
    }

    public sealed class Lease : IDisposable
    {
        private readonly MaintenanceOperationGate _gate;

        internal Lease(MaintenanceOperationGate gate, MaintenanceOperationKind kind, MaintenanceOperationPhase phase)
        {
            _gate = gate;
            Kind = kind;
            Phase = phase;
        }

        public MaintenanceOperationKind Kind { get; }

        public MaintenanceOperationPhase Phase { get; }

        public void Dispose() => _gate.Release(this);
    }
}
