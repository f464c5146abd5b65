using System.Collections.Generic;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Centralized, normalized path security and default personal file policy evaluator.
    /// Rigorously protects personal game files themselves from directory deletions by evaluating
    /// full path hierarchies for unsafe links and applying secure default protective backup semantics.
    /// </summary>
    public interface IProtectedFilesPolicy
    {
        /// <summary>
        /// List of exactly protected personal configuration files used to initialize fresh fixtures,
        /// and shield legacy clients from destructive updates to critical settings.
        /// </summary>
        IReadOnlyList<string> ProtectedFiles { get; }

        /// <summary>
        /// List of exactly protected personal directory boundaries that no file transaction, plan,
        /// or directory deletion may ever narrow or remove the root of.
        /// </summary>
        IReadOnlyList<string> ProtectedDirectories { get; }

        /// <summary>
        /// Evaluates if a seed personal configuration file should be installed/seeded only-if-missing.
        /// Seeding occurs exclusively when the local target file does not already exist,
        /// or official manifest strictly dictates replacement for a corrupted/missing configured file.
        /// </summary>
        bool ShouldPreservePersonalFile(string relativePath, bool existsLocally);

        /// <summary>
        /// Validates if a relative path points to a managed personal file protected from automated replacement.
        /// </summary>
        bool IsProtectedPersonalPath(string relativePath);

        /// <summary>
        /// Determines if a local target file is explicitly protected from manifest replacement during update transactions,
        /// even if declared as official_strict, based on critical policy rules.
        /// </summary>
        bool IsCriticalFileProtectedFromUnsafeUpdate(string relativePath);

        /// <summary>
        /// Validates if a manifest policy string represents a safe, explicit governance declaration:
        /// official_strict, seed_once_preserve_user, or protected_user.
        /// </summary>
        bool IsManifestPolicyAllowed(string relativePath, string declaredPolicy);

        /// <summary>
        /// Validates a relative path against traversal bounds or reserved drive roots; additionally,
        /// evaluates all path hierarchy levels under the client root to block if any segment is a
        /// reparse point (junction) or advanced symbolic link, avoiding link redirection lies.
        /// </summary>
        PathValidationResult ValidateRelativePathSafety(string clientRootDirectory, string relativePath);

        /// <summary>
        /// Scans all path elements under client root to catch hidden symbolic links or reparse points.
        /// </summary>
        bool ContainsReparsePointInPathHierarchy(string rootDir, string relativePath);
    }
}
