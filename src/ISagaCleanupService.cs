using System.Threading.Tasks;

namespace Melnolio.Common.Infrastructure.Sagas.Postgresql;

/// <summary>
/// Service for clearing finished SAGA instances
/// </summary>
internal interface ISagaCleanupService
{
    /// <summary>
    /// Executes one cleaning iteration
    /// </summary>
    Task<int> Cleanup(CancellationToken cancellationToken);
}
