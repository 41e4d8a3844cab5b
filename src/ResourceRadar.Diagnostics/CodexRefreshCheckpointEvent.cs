/*
 * Immutable value pairing a refresh checkpoint with its UTC time and thread.
 */
namespace ResourceRadar;

internal readonly record struct CodexRefreshCheckpointEvent(
    CodexRefreshCheckpoint Checkpoint,
    DateTime TimestampUtc,
    int ManagedThreadId,
    bool OnDispatcherThread);
