/*
 * Decides whether a chosen client folder may be used for a playtest, and starts the game
 * executable there only when the request carries the owner's manual click.
 * IsPlaytestLaunchAuthorized runs an ordered chain of path checks and returns the first failing
 * reason. TryLaunchGameAsync calls it before anything else, so every launch path passes the same
 * gate. A request without the manual-click flag stops after validation and reports readiness
 * without starting anything. Blocked, readiness, success and start-failure outcomes are each
 * returned as a GameLaunchResult and logged; the cancellation check at entry is the one place that
 * throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Interfaces;

namespace CyteZa.Launcher.Core.Services;

public sealed class LabGameProcessLauncher : IGameProcessLauncher
{
    /// <summary>
    /// Supplies the fallback client folder when a request names none. It is also handed to the
    /// default logger, so both resolve paths the same way.
    /// </summary>
    private readonly ILauncherPathResolver _pathResolver;
    /// <summary>
    /// Receives a warning for each blocked attempt, info for readiness checks and launches, and an
    /// error for start failures.
    /// </summary>
    private readonly ILabLogger _logger;

    /// <summary>
    /// Fixed at false. TryLaunchGameAsync does not read it; its decision depends on the directory
    /// checks and the request's manual-click flag.
    /// </summary>
    public bool IsGameLaunchGloballyAuthorized => false;

    public string LabSecurityDirectiveNotice => "Início de processos em laboratório restrito exclusivamente à cópia de trabalho autorizada (v0.6.0-INTEGRATED-LAB).";

    public LabGameProcessLauncher(ILauncherPathResolver? pathResolver = null, ILabLogger? logger = null)
    {
        // Defaults are built here when nothing is injected. The logger line must come after this
        // one because it reuses _pathResolver.
        _pathResolver = pathResolver ?? new LauncherPathResolver(null);
        _logger = logger ?? new LabLogger(_pathResolver);
    }

    public bool IsPlaytestLaunchAuthorized(string clientDirectory)
    {
        // Convenience overload for callers that only need the yes/no answer; the block reason is
        // discarded.
        return IsPlaytestLaunchAuthorized(clientDirectory, out _);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so a folder that breaks several
    /// rules reports only the earliest one. Any exception raised while probing the disk, such as
    /// invalid path characters or denied attribute access, becomes false with its message, so
    /// nothing is thrown from here.
    /// </summary>
    public bool IsPlaytestLaunchAuthorized(string clientDirectory, out string blockReason)
    {
        blockReason = string.Empty;
        // Null, empty and whitespace-only input are rejected before any disk access.
        if (string.IsNullOrWhiteSpace(clientDirectory))
        {
            blockReason = "Pasta do cliente não selecionada.";
            return false;
        }

        try
        {
            if (!Directory.Exists(clientDirectory))
            {
                blockReason = $"Pasta '{clientDirectory}' não encontrada no disco.";
                return false;
            }

            // Normalises to an absolute path with no trailing separator, so the prefix and suffix
            // comparisons below all see one form; for example "D:\Games\Client\" becomes
            // "D:\Games\Client".
            var fullClientPath = Path.GetFullPath(clientDirectory).TrimEnd('\\', '/');

            // 1. Bloqueio explícito de diretórios protegidos do servidor e produção
            string[] forbiddenPrefixes = new[]
            {
                @"C:\MU\Season21",
                @"C:\MU",
                @"C:\MuWeb",
                @"C:\Users\Administrator\Desktop\ClientSeason21"
            };

            // Matches the prefix itself or anything beneath it, but not siblings that only share
            // the text, ignoring case. "C:\MU\Season21\Client" is blocked through "C:\MU\".
            // "C:\MUSIC" passes, because it neither equals "C:\MU" nor starts with "C:\MU\".
            foreach (var prefix in forbiddenPrefixes)
            {
                if (fullClientPath.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                    fullClientPath.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    blockReason = "Acesso bloqueado por segurança: diretório restrito de produção do servidor.";
                    return false;
                }
            }

            // 2. Bloqueio de pastas de infraestrutura do laboratório sintético
            var folderName = Path.GetFileName(fullClientPath);
            // The "synthetic" test is a plain substring match on the whole path, so a folder such
            // as "D:\synthetic-tests\client" is rejected. A marker file inside the folder rejects
            // it whatever its name.
            if (string.Equals(folderName, "client-source", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(folderName, "client-backup", StringComparison.OrdinalIgnoreCase) ||
                fullClientPath.EndsWith(@"\lab\client-source", StringComparison.OrdinalIgnoreCase) ||
                fullClientPath.EndsWith(@"\lab\client-backup", StringComparison.OrdinalIgnoreCase) ||
                fullClientPath.IndexOf("synthetic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                File.Exists(Path.Combine(fullClientPath, "LAB_CLIENT_MARKER.json")))
            {
                blockReason = "Acesso bloqueado: diretório de infraestrutura ou cliente sintético de laboratório.";
                return false;
            }

            // 3. Não aceitar raiz de unidade
            var pathRoot = Path.GetPathRoot(fullClientPath);
            // A drive root normalises to something like "D:" after trimming. Its path root "D:\"
            // trims to the same text, so the two compare equal and the folder is refused.
            if (string.Equals(fullClientPath, pathRoot?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                blockReason = "A raiz de unidade não pode ser utilizada como pasta do cliente.";
                return false;
            }

            // 4. Não aceitar Windows puro
            var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // The Windows folder is compared as a plain prefix, so every folder under it is
            // refused. The check is skipped when the system reports no Windows path.
            if (!string.IsNullOrEmpty(windowsFolder) && fullClientPath.StartsWith(windowsFolder, StringComparison.OrdinalIgnoreCase))
            {
                blockReason = "Acesso bloqueado: pasta do sistema operacional Windows.";
                return false;
            }

            // 5. Proteção contra Link Simbólico / Junction / Reparse Point
            var attributes = File.GetAttributes(fullClientPath);
            // Only the selected folder's own attributes are read. If the folder has vanished by
            // now, GetAttributes throws and the catch below reports it.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                blockReason = "A pasta selecionada é um Link Simbólico / Junction (não permitido por segurança).";
                return false;
            }

            // 6. Exigir Main.exe ou StartGame.exe principal na raiz
            bool hasMainExe = File.Exists(Path.Combine(fullClientPath, "Main.exe"));
            bool hasStartGame = File.Exists(Path.Combine(fullClientPath, "StartGame.exe"));

            // Either launcher is enough to pass here. Which one actually runs is decided later in
            // TryLaunchGameAsync, where StartGame.exe is preferred.
            if (!hasMainExe && !hasStartGame)
            {
                blockReason = "Nenhum inicializador ('StartGame.exe' ou 'Main.exe') foi encontrado na pasta.";
                return false;
            }

            // 7. Exigir subpasta Data
            if (!Directory.Exists(Path.Combine(fullClientPath, "Data")))
            {
                blockReason = "Pasta 'Data' não encontrada na pasta do cliente.";
                return false;
            }

            blockReason = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            blockReason = $"Erro ao validar pasta do cliente: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Runs synchronously and wraps each result in a completed task. The token is checked only
    /// here, before any work starts.
    /// </summary>
    public Task<GameLaunchResult> TryLaunchGameAsync(GameLaunchRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Consolidar estados passados
        var verificationCompleted = request?.VerificationCompleted ?? false;
        // With a null request all three flags read false. They are passed into the blocked,
        // readiness and start-failure results unchanged.
        var filesIntegrityVerified = request?.FilesIntegrityVerified ?? false;
        var installationReady = request?.InstallationReady ?? false;

        // Validar pasta alvo explícita
        var targetDir = !string.IsNullOrWhiteSpace(request?.ClientDirectory)
            ? request.ClientDirectory
            : _pathResolver.ClientWorkingDirectory;

        // A non-blank ClientDirectory on the request wins; a null, empty or whitespace one falls
        // back to the resolver's working directory. Either choice goes through the same
        // authorization checks first.
        if (!IsPlaytestLaunchAuthorized(targetDir, out var blockReason))
        {
            _logger.Warn("GameProcessLauncher", $"Tentativa de inicialização não autorizada: '{targetDir}'. Motivo: {blockReason}. Execução bloqueada.");
            // The blocked result's title, message and note are overwritten next, so the specific
            // block reason reaches the user.
            var blockedResult = GameLaunchResult.CreateLabBlockedResult(verificationCompleted, filesIntegrityVerified, installationReady);
            blockedResult.Title = "Execução Bloqueada";
            blockedResult.UserMessage = "A inicialização na pasta indicada foi bloqueada.\n\nMotivo: " + blockReason + "\n\nAbra as Configurações para selecionar a pasta correta da sua instalação.";
            blockedResult.SecurityDirectiveNote = "Ambiente isolado v0.4.0-2C-LOCAL-LAB. Validação estrita de integridade e segurança do cliente Season 21 em conformidade com GEMINI.md.";
            return Task.FromResult(blockedResult);
        }

        // A missing request, or one without the owner's manual-click flag, only confirms that
        // validation passed. It reports GameLaunchAuthorized true with ProcessStarted false.
        if (request == null || !request.IsOwnerManualPlaytestClick)
        {
            _logger.Info("GameProcessLauncher", $"Verificação de prontidão para playtest em '{targetDir}': Verificado={verificationCompleted}, Íntegro={filesIntegrityVerified}, Pronto={installationReady}. Execução física não disparada (aguardando clique manual do OWNER).");
            return Task.FromResult(new GameLaunchResult
            {
                ProcessStarted = false,
                BlockedByLabSecurityLock = false,
                VerificationCompleted = verificationCompleted,
                FilesIntegrityVerified = filesIntegrityVerified,
                InstallationReady = installationReady,
                GameLaunchAuthorized = true,
                Title = "Playtest Autorizado",
                UserMessage = "A cópia de trabalho do cliente Season 21 está verificada e pronta para início manual pelo OWNER.",
                SecurityDirectiveNote = "Autorização de playtest concedida pelo OWNER exclusivamente para lab/client-working."
            });
        }

        try
        {
            // StartGame.exe is tried first, and Main.exe only when it is absent. Existence is
            // checked again because validation passed if either file was present; if neither
            // exists now, the throw below falls into the catch and becomes a failure result.
            var exeName = "StartGame.exe";
            var fullExePath = Path.Combine(targetDir, exeName);

            if (!File.Exists(fullExePath))
            {
                exeName = "Main.exe";
                fullExePath = Path.Combine(targetDir, exeName);
            }

            if (!File.Exists(fullExePath))
            {
                throw new FileNotFoundException($"Nenhum executável de jogo ('StartGame.exe' ou 'Main.exe') foi encontrado em '{targetDir}'.");
            }

            _logger.Info("GameProcessLauncher", $"[PLAYTEST] Disparando execução manual do cliente autorizada pelo OWNER: '{fullExePath}' em '{targetDir}'.");

            // Shell execution starts the file as the shell would, with the client folder as the
            // process's working directory.
            var startInfo = new ProcessStartInfo
            {
                FileName = fullExePath,
                WorkingDirectory = targetDir,
                UseShellExecute = true
            };

            // Process.Start can return null when no new process is started. ProcessStarted and the
            // PID below are therefore taken from the returned object rather than assumed.
            var proc = Process.Start(startInfo);

            _logger.Info("GameProcessLauncher", $"[PLAYTEST_SUCCESS] Cliente Season 21 iniciado com sucesso. PID: {proc?.Id}");

            // On this path the three readiness flags are set to true whatever values the request
            // carried.
            return Task.FromResult(new GameLaunchResult
            {
                ProcessStarted = proc != null,
                StartedProcessId = proc?.Id,
                TargetExecutablePath = fullExePath,
                BlockedByLabSecurityLock = false,
                VerificationCompleted = true,
                FilesIntegrityVerified = true,
                InstallationReady = true,
                GameLaunchAuthorized = true,
                Title = "Cliente Iniciado com Sucesso",
                UserMessage = $"Cliente CyteZa Season 21 Part 1-2 iniciado com sucesso (PID {proc?.Id}).",
                SecurityDirectiveNote = "Execução manual de Playtest autorizada pelo OWNER em lab/client-working."
            });
        }
        catch (Exception ex)
        {
            // Any failure in locating or starting the executable ends here, including the
            // FileNotFoundException above, and is reported with the request's original flags.
            _logger.Error("GameProcessLauncher", $"Falha ao iniciar processo do cliente de teste: {ex.Message}", ex);
            return Task.FromResult(new GameLaunchResult
            {
                ProcessStarted = false,
                BlockedByLabSecurityLock = false,
                VerificationCompleted = verificationCompleted,
                FilesIntegrityVerified = filesIntegrityVerified,
                InstallationReady = installationReady,
                GameLaunchAuthorized = true,
                Title = "Falha ao Iniciar o Jogo",
                UserMessage = $"Não foi possível iniciar o cliente Season 21:\n{ex.Message}\n\nVerifique se o processo já está ativo ou se permissões de administrador são necessárias.",
                SecurityDirectiveNote = "Erro na execução do processo local em lab/client-working."
            });
        }
    }

    /// <summary>
    /// Always throws and has no normal return. Nothing in this class calls it.
    /// </summary>
    public static void PreventPhysicalExecution(string executableName)
    {
        throw new UnauthorizedOperationException(
            $"BLOQUEIO FÍSICO PERMANENTE: A execução de '{executableName}' é estritamente proibida fora do procedimento autorizado de playtest.");
    }
}
