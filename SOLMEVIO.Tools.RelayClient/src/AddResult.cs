using Microsoft.Data.Sqlite;

namespace SOLMEVIO.Tools.RelayClient;

/// <summary>What <see cref="Outbox.TryAdd"/> found. <see cref="Stored"/> is the only one that says the outbox has the item now.</summary>
internal enum AddResult
{
    Stored,
    Duplicate,
    Full,
    Failed,
}
