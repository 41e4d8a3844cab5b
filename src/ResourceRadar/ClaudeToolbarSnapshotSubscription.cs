/*
 * Forwards the SnapshotUpdated event of whichever Claude usage service is currently attached to a
 * parameterless callback. SetService detaches the handler from the previous service before
 * attaching it to the new one, so at most one service ever holds it. After Dispose, the handler is
 * detached and later SetService calls are ignored.
 */
using System;

namespace ResourceRadar
{
    internal sealed class ClaudeToolbarSnapshotSubscription : IDisposable
    {
        private readonly Action _onSnapshotUpdated;
        private AiProviders.Claude.ClaudeUsageService _service;
        private bool _disposed;

        public ClaudeToolbarSnapshotSubscription(Action onSnapshotUpdated)
        {
            _onSnapshotUpdated = onSnapshotUpdated ?? throw new ArgumentNullException("onSnapshotUpdated");
        }

        public void SetService(AiProviders.Claude.ClaudeUsageService service)
        {
            // Once disposed, the subscription cannot be revived, so a late SetService call never
            // resubscribes.
            if (_disposed)
            {
                return;
            }

            // Passing the current instance again changes nothing.
            if (ReferenceEquals(_service, service))
            {
                return;
            }

            if (_service != null)
            {
                _service.SnapshotUpdated -= OnSnapshotUpdated;
            }

            _service = service;
            // A null service simply leaves the subscription detached.
            if (_service != null)
            {
                _service.SnapshotUpdated += OnSnapshotUpdated;
            }
        }

        private void OnSnapshotUpdated(object sender, EventArgs e)
        {
            _onSnapshotUpdated();
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Setting the flag first makes repeated Dispose calls no-ops.
            _disposed = true;
            if (_service != null)
            {
                _service.SnapshotUpdated -= OnSnapshotUpdated;
                _service = null;
            }
        }
    }
}
