using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

/// <summary>
/// Status de comparação de um arquivo do cliente em relação ao manifesto oficial.
/// </summary>
public enum ClientFileComparisonStatus
{
    /// <summary>
    /// Values are explicit because System.Text.Json writes enums as these numbers unless a string
    /// converter is configured, so reordering or renumbering changes what stored or exchanged
    /// reports mean. Verified is 0, which is also what an unassigned field of this type holds, so a
    /// ClientManifestDiffItem whose Status was never set reads as Verified.
    /// </summary>
    Verified = 0,   // Presente e com SHA-256 exato e tamanho igual (incluindo par seguro .enc <-> plaintext planejado)
    MissingInClient = 1,    // Está no manifesto, mas não existe no disco
    SizeMismatch = 2,   // Presente, mas o tamanho difere do manifesto
    ExtraUnmanaged = 3,      // Presente no disco, mas ausente no manifesto (arquivo extra gerado pelo usuário ou mods)
    /// <summary>
    /// This is a comparison status. The protection decision for the same file is carried separately
    /// in FileProtectionClass, and the two enums are not numerically aligned.
    /// </summary>
    ProtectedExisting = 4,  // Está em diretórios protegidos (Data, Config, Logs, etc.) e não deve ser sobrescrito sem aprovação
    /// <summary>
    /// FileProtectionClass is a different enum with its own numbering. Converting between the two
    /// by casting the number therefore changes the meaning.
    /// </summary>
    UnsafePathDetected = 5,      // Caminho fora do diretório do cliente ou traversal inválido (Segurança Crítica)
    Sha256Mismatch = 6,     // Presente com o mesmo tamanho, mas SHA-256 difere do manifesto
    Unreadable = 7,         // Presente, mas não pôde ser lido (bloqueado ou sem permissão)
    ReparsePointDetected = 8 // Link simbólico, junção ou reparse point no caminho
}

/// <summary>
/// Resultado da inspeção segura (somente leitura) do diretório de instalação do cliente.
/// Define o estado funcional do launcher na ausência ou presença de cliente verificado.
/// </summary>
public sealed class ClientInstallationInspectionResult
{
    /// <summary>
    /// Diretório raiz do cliente inspecionado.
    /// </summary>
    public string TargetDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Indica se o diretório existe e contém a estrutura básica do cliente legítima.
    /// </summary>
    public bool IsValidStructure { get; set; }

    /// <summary>
    /// Indica se o cliente foi instalado pelo Modo Laboratório Seguro (contém LAB_CLIENT_MARKER.json).
    /// </summary>
    public bool IsLabSynthetic { get; set; }

    /// <summary>
    /// Conteúdo do marcador detectado no diretório ou parent (se existente).
    /// </summary>
    public string? DetectedMarkerContent { get; set; }

    /// <summary>
    /// Versão do cliente instalado (se detectável).
    /// </summary>
    public string? ClientVersion { get; set; }

    /// <summary>
    /// Indica a presença do diretório de dados do cliente (Data).
    /// </summary>
    public bool HasDataDirectory { get; set; }

    /// <summary>
    /// Indica a presença do diretório de configurações do cliente (Config).
    /// </summary>
    public bool HasConfigDirectory { get; set; }

    /// <summary>
    /// Indica a presença do diretório de logs locais do cliente (Logs).
    /// </summary>
    public bool HasLogsDirectory { get; set; }

    /// <summary>
    /// Indica a presença do diretório de capturas do cliente (Screenshots).
    /// </summary>
    public bool HasScreenshotsDirectory { get; set; }

    /// <summary>
    /// Lista de diretórios críticos ausentes (subdiretórios faltantes do cliente).
    /// </summary>
    public List<string> MissingCriticalDirectories { get; set; } = new();

    /// <summary>
    /// Lista de avisos de segurança reportados na inspeção básica (ex: arquivos de bypass suspeitos).
    /// </summary>
    public List<string> SecurityWarnings { get; set; } = new();

    /// <summary>
    /// Indica se a execução do cliente está formalmente proibida pela política de segurança LAB/PROD.
    /// </summary>
    public bool IsBlockedBySecurityPolicy { get; set; }

    /// <summary>
    /// Justificativa de segurança para o bloqueio de execução.
    /// </summary>
    public string? BlockReason { get; set; }
}

/// <summary>
/// Representação de metadados de um arquivo e seu hash SHA-256 local.
/// </summary>
public sealed class ClientInventoryItem
{
    /// <summary>
    /// Caminho relativo ao diretório do cliente (ex: "Data\Local\patchcount.txt").
    /// </summary>
    public string RelativePath { get; set; } = string.Empty;

    /// <summary>
    /// Hash SHA-256 em letras maiúsculas do arquivo local.
    /// </summary>
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// Tamanho do arquivo em bytes.
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// Data de última modificação do arquivo local em UTC.
    /// </summary>
    public DateTimeOffset LastWriteTimeUtc { get; set; }

    /// <summary>
    /// Atributos de sistema de arquivos (FileAttributes) do arquivo local.
    /// </summary>
    public FileAttributes Attributes { get; set; }

    /// <summary>
    /// Classe de proteção do arquivo.
    /// </summary>
    public FileProtectionClass ProtectionClass { get; set; }

    /// <summary>
    /// Indica se o arquivo pode ser lido com sucesso.
    /// </summary>
    public bool IsReadable { get; set; } = true;

    /// <summary>
    /// Indica se o caminho é um link simbólico, junção (junction) ou ponto de nova rota (reparse point).
    /// </summary>
    public bool IsReparsePoint { get; set; }

    /// <summary>
    /// Mensagem de falha de I/O se o arquivo não pôde ser lido.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Resultado de inventariamento do diretório local do cliente.
/// </summary>
public sealed class ClientInventoryResult
{
    /// <summary>
    /// Diretório raiz do cliente varrido.
    /// </summary>
    public string RootDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Data e hora do inventariamento em UTC.
    /// </summary>
    public DateTimeOffset ScannedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Total de arquivos processados e hasheados.
    /// </summary>
    public int TotalFiles { get; set; }

    /// <summary>
    /// Tamanho total acumulado em bytes de todos os arquivos hasheados.
    /// </summary>
    public long TotalSizeBytes { get; set; }

    /// <summary>
    /// Tempo de processamento da thread de leitura/calculadora de hash.
    /// </summary>
    public TimeSpan ScanDuration { get; set; }

    /// <summary>
    /// Lista detalhada de inventário dos arquivos hasheados.
    /// </summary>
    public List<ClientInventoryItem> Items { get; set; } = new();

    /// <summary>
    /// Indica se o inventariamento foi realizado com completa segurança e sem cancelamentos ou falhas.
    /// </summary>
    public bool IsSuccess { get; set; } = true;

    /// <summary>
    /// Indica se o inventário cobriu integralmente todos os nós acessíveis (Completude de penetração NTFS).
    /// </summary>
    public bool InventoryComplete { get; set; } = true;

    /// <summary>
    /// Lista de caminhos de diretórios que estão bloqueados, protegidos ou sem permissão de acesso ACL.
    /// </summary>
    public List<string> UnreadableDirectories { get; set; } = new();

    /// <summary>
    /// Lista de caminhos de arquivos que estão bloqueados ou ilegíveis no momento do scan.
    /// </summary>
    public List<string> UnreadableFiles { get; set; } = new();

    /// <summary>
    /// Lista de erros técnicos de I/O ou acesso ocorridos durante o enumeração.
    /// </summary>
    public List<string> EnumerationErrors { get; set; } = new();

    /// <summary>
    /// Mensagem de erro caso o inventário tenha falhado (I/O denial, DirectoryNotFound).
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Decisão de segurança da política global avaliada na raiz do inventariamento.
    /// </summary>
    public SecurityDecision SecurityDecision { get; set; }
}

/// <summary>
/// Detalhe do resultado da comparação entre um arquivo local e o manifesto remoto oficial.
/// </summary>
public sealed class ClientManifestDiffItem
{
    /// <summary>
    /// Caminho relativo ao diretório do cliente (ex: "Data\Local\mu.inf").
    /// </summary>
    public string RelativePath { get; set; } = string.Empty;

    /// <summary>
    /// Status de comparação (Verified, MissingInClient, SizeMismatch, Sha256Mismatch, ExtraUnmanaged, ProtectedExisting).
    /// </summary>
    public ClientFileComparisonStatus Status { get; set; }

    /// <summary>
    /// Hash SHA-256 esperado do arquivo (segundo o manifesto oficial). Vazio se Extra.
    /// </summary>
    public string ExpectedSha256 { get; set; } = string.Empty;

    /// <summary>
    /// Hash SHA-256 real calculado localmente. Vazio se Missing.
    /// </summary>
    public string ObservedSha256 { get; set; } = string.Empty;

    /// <summary>
    /// Tamanho esperado do arquivo em bytes. Zero se Extra.
    /// </summary>
    public long ExpectedSize { get; set; }

    /// <summary>
    /// Tamanho real calculado localmente em bytes. Zero se Missing.
    /// </summary>
    public long ObservedSize { get; set; }

    /// <summary>
    /// Classe de proteção do arquivo determinada de forma determinística pela política de segurança LAB.
    /// </summary>
    public FileProtectionClass ProtectionClass { get; set; }

    /// <summary>
    /// Ação recomendada planejada pelo daemon seguro LAB de ponta A ponta.
    /// </summary>
    public PlannedUpdateAction ProposedAction { get; set; }

    /// <summary>
    /// Justificativa funcional técnica e compreensiva em pt-BR entregue no dry-run.
    /// </summary>
    public string DecisionReason { get; set; } = string.Empty;
}

/// <summary>
/// Consolidação da verificação e planejamento de atualização seguro do Modo Laboratório.
/// </summary>
public sealed class ClientManifestComparisonResult
{
    /// <summary>
    /// Identificador da release do manifesto.
    /// </summary>
    public string ManifestReleaseId { get; set; } = string.Empty;

    /// <summary>
    /// Versão do cliente por trás do manifesto.
    /// </summary>
    public string ManifestClientVersion { get; set; } = string.Empty;

    /// <summary>
    /// Quantidade de arquivos analisados e processados na verificação (manifesto + inventário local).
    /// </summary>
    public int TotalEvaluated { get; set; }

    /// <summary>
    /// Quantidade de arquivos presentes localmente mas ausentes do manifesto oficial.
    /// </summary>
    public int ExtraCount { get; set; }

    /// <summary>
    /// Quantidade de arquivos críticos removidos ou inacessíveis localmente.
    /// </summary>
    public int MissingCount { get; set; }

    /// <summary>
    /// Quantidade de arquivos adulterados ou divergentes (ex: patcher de size conflicts).
    /// </summary>
    public int MismatchCount { get; set; }

    /// <summary>
    /// Quantidade de arquivos de sistema de arquivos fora da pasta ou com acesso negado. Marcador de risco crítico.
    /// </summary>
    public int UnsafeCount { get; set; }

    /// <summary>
    /// Quantidade de arquivos de Save ou configs locais preservados do usuário.
    /// </summary>
    public int ProtectedCount { get; set; }

    /// <summary>
    /// Lista detalhada de todos os diffs gerados.
    /// </summary>
    public List<ClientManifestDiffItem> Items { get; set; } = new();

    /// <summary>
    /// Arquivos íntegros verificados e compatíveis.
    /// </summary>
    public int VerifiedCount { get; set; }

    /// <summary>
    /// Arquivos que precisam de download ou correção.
    /// </summary>
    public int NeedsUpdateCount { get; set; }

    /// <summary>
    /// Indica se o planejamento bloqueou a execução por conflitos irresolvíveis ou segurança crítica.
    /// </summary>
    public bool HasPolicyConflicts { get; set; }

}

/// <summary>
/// Representação de uma Operação de Atualização Segura transacional determinística no diretório de Staging.
/// </summary>
public sealed class UpdatePlanItem
{
    /// <summary>
    /// Caminho relativo ao diretório alvo do cliente (ex: "Data/Local/language.ini").
    /// </summary>
    public string RelativePath { get; set; } = string.Empty;

    /// <summary>
    /// Ação determinada planificada para execução.
    /// </summary>
    public PlannedUpdateAction Action { get; set; }

    /// <summary>
    /// Hash SHA-256 esperado do arquivo de destino no manifesto oficial.
    /// </summary>
    public string ExpectedSha256 { get; set; } = string.Empty;

    /// <summary>
    /// Hash SHA-256 local atual do arquivo no diretório alvo.
    /// </summary>
    public string CurrentSha256 { get; set; } = string.Empty;

    /// <summary>
    /// Tamanho esperado em bytes do arquivo de destino.
    /// </summary>
    public long ExpectedSize { get; set; }

    /// <summary>
    /// Tamanho atual em bytes do arquivo de destino encontrado.
    /// </summary>
    public long CurrentSize { get; set; }

    /// <summary>
    /// Motivo técnico funcional detalhado da operação.
    /// </summary>
    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// Estimativa de download se planejado (representa ExpectedSize caso metadado do .enc ainda não seja conhecido em LAB).
    /// </summary>
    public long EstimatedDownloadBytes { get; set; }

    /// <summary>
    /// Estimativa de consumo temporário isolado em LocalAppData durante a fusão segura (.enc ou artefato temporário recuperado).
    /// </summary>
    public long EstimatedTemporaryBytes { get; set; }
}

/// <summary>
/// Plano completo de Atualização Segura e Planificação Transacional LAB (Dry-Run compliant).
/// </summary>
public sealed class UpdatePlan
{
    /// <summary>
    /// Diretório alvo do plano de atualização.
    /// </summary>
    public string TargetDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Data e hora de criação do plano em UTC.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Lista determinística de operações de atualização planificadas.
    /// </summary>
    public List<UpdatePlanItem> Operations { get; set; } = new();

    /// <summary>
    /// Espaço real total que seria baixado caso em aplicação real.
    /// </summary>
    public long TotalDownloadBytes { get; set; }

    /// <summary>
    /// Espaço de staging temporária total que seria gerada.
    /// </summary>
    public long TotalStagingBytes { get; set; }

    /// <summary>
    /// Espaço de disco estimado necessário para a recomposição.
    /// </summary>
    public long EstimatedSpaceRequiredBytes { get; set; }

    /// <summary>
    /// Indica se a execução do plano está bloqueada.
    /// </summary>
    public bool IsExecutionBlocked { get; set; }

    /// <summary>
    /// Razão funcional do bloqueio de execução (conflito irreversível, disco insuficiente, OWNER aprovação).
    /// </summary>
    public string? BlockReason { get; set; }

    /// <summary>
    /// Resultado da pré-validação dos pré-requisitos deterministicamente.
    /// </summary>
    public bool PreFlightSucceeded { get; set; } = true;

    /// <summary>
    /// Lista de erros da pré-validação dos pré-requisitos.
    /// </summary>
    public List<string> PreFlightErrors { get; set; } = new();

    /// <summary>
    /// Modo de Execução do Laboratório Seguro.
    /// </summary>
    public LabExecutionMode ExecutionMode { get; set; }
}

/// <summary>
/// Relatório consolidado de análise transacional em Modo LAB seguro (Dry-Run compliant).
/// </summary>
public sealed class DryRunAnalysisReport
{
    /// <summary>
    /// Identificador único da execução de dry-run (e.g. UUID ou timestamp UTC).
    /// </summary>
    public string RunId { get; set; } = string.Empty;

    /// <summary>
    /// Diretório do cliente lógico real analisado em modo somente leitura.
    /// </summary>
    public string AnalyzedDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Data e hora da análise.
    /// </summary>
    public DateTimeOffset AnalysisTimeUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Tree Hash Canônico avaliado ANTES do dry-run.
    /// </summary>
    public string PreRunTreeSha256 { get; set; } = string.Empty;

    /// <summary>
    /// Tree Hash Canônico avaliado APÓS o dry-run.
    /// </summary>
    public string PostRunTreeSha256 { get; set; } = string.Empty;

    /// <summary>
    /// Indica se foi verificado que o dry-run foi estritamente somente leitura.
    /// </summary>
    public bool IsStrictlyReadOnlyVerified { get; set; }

    /// <summary>
    /// Declaração de prova de respeito à imutabilidade cibernética no diretório protegido.
    /// </summary>
    public string ImmutabilityProofStatement { get; set; } = "Não foi observada alteração persistente da estrutura e do conteúdo abrangidos pelo Canonical Tree Hash.";

    /// <summary>
    /// Resultado detalhado do inventário local seguro.
    /// </summary>
    public ClientInventoryResult InventoryResult { get; set; } = null!;

    /// <summary>
    /// Resultado detalhado de comparação vs manifesto oficial LAB.
    /// </summary>
    public ClientManifestComparisonResult ComparisonResult { get; set; } = null!;

    /// <summary>
    /// Plano de operações deterministico LAB gerado em dry-run.
    /// </summary>
    public UpdatePlan GeneratedPlan { get; set; } = null!;

    /// <summary>
    /// Duração total do dry-run.
    /// </summary>
    public TimeSpan Duration { get; set; }
}

/// <summary>
/// Solicitação formal de execução/lançamento do cliente (StartGame.exe / Main.exe).
/// </summary>
public sealed class GameLaunchRequest
{
    /// <summary>
    /// Diretório do cliente real alvo.
    /// </summary>
    public string? ClientDirectory { get; set; }

    /// <summary>
    /// Indica se a verificação de integridade foi finalizada com êxito no cliente real.
    /// </summary>
    public bool VerificationCompleted { get; set; }

    /// <summary>
    /// Indica se os arquivos de destino batem com o manifesto/patch oficial.
    /// </summary>
    public bool FilesIntegrityVerified { get; set; }

    /// <summary>
    /// Indica se a máquina passou por instalação por Modo Laboratório Seguro/Staging.
    /// </summary>
    public bool InstallationReady { get; set; }

    /// <summary>
    /// Compatibilidade de nomenclatura para verificações clientFilesReady.
    /// </summary>
    public bool ClientFilesReady
    {
        // Reads true only when all three stages are true. For example, VerificationCompleted and
        // InstallationReady true with FilesIntegrityVerified false gives false.
        get => VerificationCompleted && FilesIntegrityVerified && InstallationReady;
        // Writing copies the one value into all three flags and overwrites any mixed state.
        // Assigning false clears every stage, and assigning true marks every stage done. Whatever
        // is written here reads back unchanged.
        set
        {
            VerificationCompleted = value;
            FilesIntegrityVerified = value;
            InstallationReady = value;
        }
    }

    /// <summary>
    /// Indica se a execução do cliente alvo foi expressamente autorizada pelo OWNER.
    /// </summary>
    public bool GameLaunchAuthorized { get; set; }

    /// <summary>
    /// Nome do executável do launcher oficial.
    /// </summary>
    public string TargetExecutableName { get; set; } = "StartGame.exe";

    /// <summary>
    /// Flag que indica se o clique foi realizado manualmente pelo OWNER em um playtest manual.
    /// </summary>
    public bool IsOwnerManualPlaytestClick { get; set; }
}

/// <summary>
/// Resultado da solicitação de lançamento do cliente.
/// </summary>
public sealed class GameLaunchResult
{
    /// <summary>
    /// Título amigável pt-BR para exibição no diálogo.
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Mensagem funcional clara e curta explicando o motivo do bloqueio/lançamento.
    /// </summary>
    public string? UserMessage { get; set; }

    /// <summary>
    /// Indica se o processo nativo foi formalmente iniciado.
    /// </summary>
    public bool ProcessStarted { get; set; }

    /// <summary>
    /// Indica se o lançamento foi bloqueado pela política do cliente de não iniciar processos em laboratório isolado.
    /// </summary>
    public bool BlockedByLabSecurityLock { get; set; }

    /// <summary>
    /// Identificador do processo nativo iniciado (PID), se houver.
    /// </summary>
    public int? StartedProcessId { get; set; }

    /// <summary>
    /// Caminho completo do executável do jogo resolvido (para a UI explicar bloqueios seguindo a diretriz GEMINI.md).
    /// </summary>
    public string? TargetExecutablePath { get; set; }

    /// <summary>
    /// Nota explicativa sobre as diretrizes de segurança obrigatórias do GEMINI.md.
    /// </summary>
    public string? SecurityDirectiveNote { get; set; }

    /// <summary>
    /// Indica se a verificação de integridade foi finalizada com êxito no cliente real.
    /// </summary>
    public bool VerificationCompleted { get; set; }

    /// <summary>
    /// Indica se os arquivos de destino batem com o manifesto/patch oficial.
    /// </summary>
    public bool FilesIntegrityVerified { get; set; }

    /// <summary>
    /// Indica se a máquina passou por instalação por Modo Laboratório Seguro/Staging.
    /// </summary>
    public bool InstallationReady { get; set; }

    /// <summary>
    /// Compatibilidade de nomenclatura para verificações clientFilesReady.
    /// </summary>
    public bool ClientFilesReady
    {
        // This is the same rule as GameLaunchRequest.ClientFilesReady, and both copies must change
        // together so a request and its result agree on readiness.
        get => VerificationCompleted && FilesIntegrityVerified && InstallationReady;
        set
        {
            VerificationCompleted = value;
            FilesIntegrityVerified = value;
            InstallationReady = value;
        }
    }

    /// <summary>
    /// Indica se a execução do cliente alvo foi expressamente autorizada pelo OWNER.
    /// </summary>
    public bool GameLaunchAuthorized { get; set; }

    /// <summary>
    /// Cria um resultado seguro de solicitação bloqueada por regras de Laboratório LAB.
    /// </summary>
    public static GameLaunchResult CreateLabBlockedResult(bool verificationCompleted, bool filesIntegrityVerified, bool installationReady)
    {
        // This is the same three-way AND as ClientFilesReady. It only chooses which message is
        // shown and has no effect on whether a launch happens.
        bool filesReady = verificationCompleted && filesIntegrityVerified && installationReady;
        // Whatever the inputs, the result reports no started process, the LAB lock set, and no
        // launch authorization. StartedProcessId and TargetExecutablePath stay null. Only the
        // three readiness flags and UserMessage vary: all three true gives the validated text, and
        // any false gives the not-yet-validated text.
        return new GameLaunchResult
        {
            ProcessStarted = false,
            BlockedByLabSecurityLock = true,
            VerificationCompleted = verificationCompleted,
            FilesIntegrityVerified = filesIntegrityVerified,
            InstallationReady = installationReady,
            GameLaunchAuthorized = false,
            Title = "Execução Bloqueada em Laboratório",
            UserMessage = filesReady 
                ? "Os arquivos do cliente foram verificados e validados com sucesso no ambiente de testes.\n\nPor diretriz permanente de segurança do OWNER (GEMINI.md), o início direto de processos do jogo (StartGame.exe / Main.exe) está desabilitado na versão de Laboratório (LAB)."
                : "Os arquivos do cliente ainda não foram validados ou a verificação de integridade está indisponível.",
            SecurityDirectiveNote = "Ambiente isolado v0.4.0-2C-LOCAL-LAB. Proibida execução de processos reais em conformidade estrita com GEMINI.md."
        };
    }

    /// <summary>
    /// Compatibilidade com instâncias legadas passando apenas filesReady.
    /// </summary>
    public static GameLaunchResult CreateLabBlockedResult(bool filesReady)
    {
        // The single flag is copied into all three stages, so true takes the validated message and
        // false the unvalidated one. A partial state cannot be expressed through this overload.
        return CreateLabBlockedResult(filesReady, filesReady, filesReady);
    }
}
