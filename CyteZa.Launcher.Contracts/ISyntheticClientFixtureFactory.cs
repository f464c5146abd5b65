using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Factory interface responsible for building deterministic, fake client workspace environments.
    /// </summary>
    public interface ISyntheticClientFixtureFactory
    {
        /// <summary>
        /// Returns the generated workspace location as a string. The profile selects Small,
        /// Standard or Stress size.
        /// </summary>
        ValueTask<string> GenerateSyntheticClientAsync(
            string destinationRoot,
            SyntheticFixtureProfile profile,
            CancellationToken cancellationToken);
    }
}
