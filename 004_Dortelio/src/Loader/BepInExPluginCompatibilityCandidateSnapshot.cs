/*
 * Immutable diagnostic records describing a plugin candidate and the metadata-derived steps toward
 * running it: assembly references, execution plan, lifecycle methods, invocation pipeline stages
 * and attempts, activation policy and invocation preflight. Every constructor only normalizes what
 * the caller already worked out. Null strings become empty, signed counts and sizes are clamped to
 * zero with Math.Max, and null lists become empty arrays, so readers never get null from those
 * members. Where a nested record is passed as null, the owner builds a CreateUnavailable
 * placeholder instead: the candidate builds an execution plan, and the preflight builds an
 * activation policy. Issue means Status equals "CHECK" ignoring case, except on assembly
 * references, where it means not resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dortelio.Loader;

/// <summary>
/// Sanitized candidate-inventory record that would contribute to a BepInEx compatibility engine.
/// </summary>
public sealed class BepInExPluginCompatibilityCandidateSnapshot
{
    /// <summary>
    /// Stores values the caller has already computed and inspects no assembly itself. The reference
    /// and attribute counts are taken as given and are not recomputed from assemblyReferences, so
    /// they need not match that list's contents.
    /// </summary>
    internal BepInExPluginCompatibilityCandidateSnapshot(
        int sequenceNumber,
        string modId,
        string displayName,
        string assemblyName,
        string assemblyPath,
        string packagePath,
        string candidateSource,
        bool validationProbe,
        string assemblyVersion,
        long assemblySize,
        bool enabled,
        string inventoryStatus,
        string inventoryIssueCode,
        bool assemblyExists,
        bool assemblyMetadataReadable,
        IReadOnlyList<BepInExPluginAssemblyReferenceSnapshot> assemblyReferences,
        int assemblyReferenceCount,
        int resolvedAssemblyReferenceCount,
        int unresolvedAssemblyReferenceCount,
        int bepInExPluginAttributeCount,
        bool bepInExPluginAttributeFound,
        string pluginGuid,
        string pluginName,
        string pluginVersion,
        string pluginTypeName,
        BepInExPluginExecutionPlanSnapshot executionPlan,
        bool compatibilityReady,
        bool runtimePluginLoadingEnabled,
        bool loadEligible,
        bool loadGateOpen,
        bool loadGateBlocked,
        bool loadedByOpenAcai,
        string status,
        string issueCode,
        string detail,
        string generatedUtc)
    {
        // A negative sequence number is clamped, so -3 is stored as 0 while 7 stays 7.
        SequenceNumber = Math.Max(0, sequenceNumber);
        ModId = modId ?? "";
        DisplayName = displayName ?? "";
        AssemblyName = assemblyName ?? "";
        AssemblyPath = assemblyPath ?? "";
        PackagePath = packagePath ?? "";
        // A null, empty or whitespace-only source defaults to "inventory"; any other value is
        // trimmed, so "  manual " is stored as "manual".
        CandidateSource = string.IsNullOrWhiteSpace(candidateSource) ? "inventory" : candidateSource.Trim();
        ValidationProbe = validationProbe;
        AssemblyVersion = assemblyVersion ?? "";
        // Sizes are clamped at zero with a long literal, so -1 becomes 0 and large file sizes are
        // kept without int overflow.
        AssemblySize = Math.Max(0L, assemblySize);
        Enabled = enabled;
        InventoryStatus = inventoryStatus ?? "";
        InventoryIssueCode = inventoryIssueCode ?? "";
        AssemblyExists = assemblyExists;
        AssemblyMetadataReadable = assemblyMetadataReadable;
        // Replacing null with an empty array here matters because the FirstOrDefault scan a few
        // lines down reads this property, not the raw argument.
        AssemblyReferences = assemblyReferences ?? Array.Empty<BepInExPluginAssemblyReferenceSnapshot>();
        AssemblyReferenceCount = Math.Max(0, assemblyReferenceCount);
        ResolvedAssemblyReferenceCount = Math.Max(0, resolvedAssemblyReferenceCount);
        UnresolvedAssemblyReferenceCount = Math.Max(0, unresolvedAssemblyReferenceCount);
        // Walks the list in order, skips null entries and picks the first reference whose Resolved
        // is false. It is null when the list is empty or every entry resolved, whatever
        // UnresolvedAssemblyReferenceCount says.
        FirstUnresolvedAssemblyReference = AssemblyReferences.FirstOrDefault(reference => reference != null && !reference.Resolved);
        BepInExPluginAttributeCount = Math.Max(0, bepInExPluginAttributeCount);
        BepInExPluginAttributeFound = bepInExPluginAttributeFound;
        PluginGuid = pluginGuid ?? "";
        PluginName = pluginName ?? "";
        PluginVersion = pluginVersion ?? "";
        PluginTypeName = pluginTypeName ?? "";
        // The fallback receives the raw pluginTypeName argument; its constructor turns null into
        // "". The placeholder carries issue code "execution-plan-unavailable" and status "INFO",
        // so it does not count as an Issue.
        ExecutionPlan = executionPlan ?? BepInExPluginExecutionPlanSnapshot.CreateUnavailable(
            pluginTypeName,
            "execution-plan-unavailable",
            "BepInEx plugin execution plan metadata was not available.");
        CompatibilityReady = compatibilityReady;
        // Must stay after the four properties it reads are assigned. Moved earlier, it would read
        // unassigned nulls, which CreateCandidateId hashes as empty strings, giving every
        // candidate with the same other inputs a different id from the one intended.
        CandidateId = CreateCandidateId(AssemblyPath, PluginTypeName, PluginGuid, PluginVersion);
        RuntimePluginLoadingEnabled = runtimePluginLoadingEnabled;
        LoadEligible = loadEligible;
        LoadGateOpen = loadGateOpen;
        LoadGateBlocked = loadGateBlocked;
        LoadedByOpenAcai = loadedByOpenAcai;
        Status = status ?? "";
        IssueCode = issueCode ?? "";
        Detail = detail ?? "";
        GeneratedUtc = generatedUtc ?? "";
    }

    /// <summary>
    /// Fixed at 1 on every instance; it is not a constructor input.
    /// </summary>
    public int Schema => 1;

    public int SequenceNumber { get; }

    public string ModId { get; }

    /// <summary>
    /// Derived in the constructor from path, type name, GUID and version. Equal inputs always give
    /// an equal id.
    /// </summary>
    public string CandidateId { get; }

    public string DisplayName { get; }

    public string AssemblyName { get; }

    public string AssemblyPath { get; }

    public string PackagePath { get; }

    public string CandidateSource { get; }

    public bool ValidationProbe { get; }

    public string AssemblyVersion { get; }

    public long AssemblySize { get; }

    public bool Enabled { get; }

    public string InventoryStatus { get; }

    public string InventoryIssueCode { get; }

    public bool AssemblyExists { get; }

    public bool AssemblyMetadataReadable { get; }

    /// <summary>
    /// Never null after construction, but individual entries may be null; every derived value here
    /// skips null entries.
    /// </summary>
    public IReadOnlyList<BepInExPluginAssemblyReferenceSnapshot> AssemblyReferences { get; }

    public int AssemblyReferenceCount { get; }

    public int ResolvedAssemblyReferenceCount { get; }

    public int UnresolvedAssemblyReferenceCount { get; }

    /// <summary>
    /// Null when no non-null entry in AssemblyReferences has Resolved false.
    /// </summary>
    public BepInExPluginAssemblyReferenceSnapshot FirstUnresolvedAssemblyReference { get; }

    public int BepInExPluginAttributeCount { get; }

    public bool BepInExPluginAttributeFound { get; }

    public string PluginGuid { get; }

    public string PluginName { get; }

    public string PluginVersion { get; }

    public string PluginTypeName { get; }

    /// <summary>
    /// Never null: a missing plan is replaced by the unavailable placeholder.
    /// </summary>
    public BepInExPluginExecutionPlanSnapshot ExecutionPlan { get; }

    public bool CompatibilityReady { get; }

    public bool RuntimePluginLoadingEnabled { get; }

    public bool LoadEligible { get; }

    public bool LoadGateOpen { get; }

    public bool LoadGateBlocked { get; }

    public bool LoadedByOpenAcai { get; }

    public string Status { get; }

    public string IssueCode { get; }

    public string Detail { get; }

    /// <summary>
    /// Kept as the string the caller passed; it is not parsed or checked as a timestamp.
    /// </summary>
    public string GeneratedUtc { get; }

    /// <summary>
    /// Matches "CHECK" in any casing, so "check" is an issue while "INFO" or "" is not.
    /// </summary>
    public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a stable identifier by hashing the four values as a JSON string array, then
    /// hex-encoding the SHA-256 digest. The JSON array keeps field boundaries apart: type "ab" with
    /// GUID "c" and type "a" with GUID "bc" serialize differently, where plain concatenation would
    /// give identical bytes. The result is the prefix followed by 64 lowercase hex characters.
    /// </summary>
    internal static string CreateCandidateId(string assemblyPath, string typeName, string guid, string version)
    {
        // A blank path hashes as "" because Path.GetFullPath throws on empty input. Any other path
        // is made absolute and upper-cased invariantly, so "Plugins\A.dll" and "plugins\a.dll"
        // give the same id. A relative path is resolved against the current directory, so the same
        // relative path can give different ids from different working directories. A malformed
        // path can make GetFullPath throw, and nothing here catches it.
        var normalizedPath = string.IsNullOrWhiteSpace(assemblyPath)
            ? ""
            : System.IO.Path.GetFullPath(assemblyPath).ToUpperInvariant();
        // Element order is fixed as path, type name, GUID, version; changing it changes every id.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new[]
        {
            normalizedPath,
            typeName ?? "",
            guid ?? "",
            version ?? ""
        });
        // Convert.ToHexString returns uppercase, so the digest is lowered to keep ids in one
        // casing.
        return "bepinex-candidate-" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}

/// <summary>
/// Sanitized BepInEx plugin execution plan metadata. Static initializers and
/// module initializers are never invoked by OpenAcai.
/// </summary>
public sealed class BepInExPluginExecutionPlanSnapshot
{
    /// <summary>
    /// Normalizes caller-supplied execution metadata. Only the three lifecycle counts are derived
    /// here; every readiness and gate flag is stored exactly as passed.
    /// </summary>
    internal BepInExPluginExecutionPlanSnapshot(
        string pluginTypeName,
        bool pluginTypeFound,
        bool pluginTypePublic,
        bool pluginTypeAbstract,
        string baseTypeName,
        string pluginBaseKind,
        bool basePluginReferenceFound,
        bool baseUnityPluginReferenceFound,
        string baseChainMatchTypeName,
        int baseChainMatchDepth,
        bool baseChainExternalAssemblyResolved,
        string baseChainExternalAssemblyName,
        string baseChainExternalAssemblyPath,
        string baseChainExternalAssemblySource,
        string baseChainResolutionDetail,
        bool constructorFound,
        bool parameterlessConstructorFound,
        bool publicParameterlessConstructorFound,
        bool staticConstructorFound,
        bool moduleInitializerFound,
        int moduleInitializerCount,
        string requiredEntrypointMethodName,
        bool requiredEntrypointMethodFound,
        IReadOnlyList<BepInExPluginLifecycleMethodSnapshot> lifecycleMethods,
        bool ready,
        bool runtimeExecutionEnabled,
        bool executionGateOpen,
        bool executionGateBlocked,
        string status,
        string issueCode,
        string detail)
    {
        PluginTypeName = pluginTypeName ?? "";
        PluginTypeFound = pluginTypeFound;
        PluginTypePublic = pluginTypePublic;
        PluginTypeAbstract = pluginTypeAbstract;
        BaseTypeName = baseTypeName ?? "";
        PluginBaseKind = pluginBaseKind ?? "";
        BasePluginReferenceFound = basePluginReferenceFound;
        BaseUnityPluginReferenceFound = baseUnityPluginReferenceFound;
        BaseChainMatchTypeName = baseChainMatchTypeName ?? "";
        // A negative depth is clamped to 0, which is also the value the unavailable placeholder
        // uses.
        BaseChainMatchDepth = Math.Max(0, baseChainMatchDepth);
        BaseChainExternalAssemblyResolved = baseChainExternalAssemblyResolved;
        BaseChainExternalAssemblyName = baseChainExternalAssemblyName ?? "";
        BaseChainExternalAssemblyPath = baseChainExternalAssemblyPath ?? "";
        BaseChainExternalAssemblySource = baseChainExternalAssemblySource ?? "";
        BaseChainResolutionDetail = baseChainResolutionDetail ?? "";
        ConstructorFound = constructorFound;
        ParameterlessConstructorFound = parameterlessConstructorFound;
        PublicParameterlessConstructorFound = publicParameterlessConstructorFound;
        StaticConstructorFound = staticConstructorFound;
        ModuleInitializerFound = moduleInitializerFound;
        // A negative initializer count is clamped to 0. It is not reconciled with
        // moduleInitializerFound.
        ModuleInitializerCount = Math.Max(0, moduleInitializerCount);
        RequiredEntrypointMethodName = requiredEntrypointMethodName ?? "";
        RequiredEntrypointMethodFound = requiredEntrypointMethodFound;
        // Null becomes an empty array, so the counts below are all 0 for a missing list.
        LifecycleMethods = lifecycleMethods ?? Array.Empty<BepInExPluginLifecycleMethodSnapshot>();
        // This counts every slot, null entries included, while the ready and issue counts skip
        // nulls. A method with Ready true and status "CHECK" is counted in both, so ready plus
        // issue can exceed this total or fall short of it.
        LifecycleMethodCount = LifecycleMethods.Count;
        LifecycleMethodReadyCount = LifecycleMethods.Count(method => method != null && method.Ready);
        LifecycleMethodIssueCount = LifecycleMethods.Count(method => method != null && method.Issue);
        Ready = ready;
        RuntimeExecutionEnabled = runtimeExecutionEnabled;
        ExecutionGateOpen = executionGateOpen;
        ExecutionGateBlocked = executionGateBlocked;
        Status = status ?? "";
        IssueCode = issueCode ?? "";
        Detail = detail ?? "";
    }

    public int Schema => 1;

    public string PluginTypeName { get; }

    public bool PluginTypeFound { get; }

    public bool PluginTypePublic { get; }

    public bool PluginTypeAbstract { get; }

    public string BaseTypeName { get; }

    public string PluginBaseKind { get; }

    public bool BasePluginReferenceFound { get; }

    public bool BaseUnityPluginReferenceFound { get; }

    public string BaseChainMatchTypeName { get; }

    public int BaseChainMatchDepth { get; }

    public bool BaseChainExternalAssemblyResolved { get; }

    public string BaseChainExternalAssemblyName { get; }

    public string BaseChainExternalAssemblyPath { get; }

    public string BaseChainExternalAssemblySource { get; }

    public string BaseChainResolutionDetail { get; }

    public bool ConstructorFound { get; }

    public bool ParameterlessConstructorFound { get; }

    public bool PublicParameterlessConstructorFound { get; }

    public bool StaticConstructorFound { get; }

    public bool ModuleInitializerFound { get; }

    public int ModuleInitializerCount { get; }

    public string RequiredEntrypointMethodName { get; }

    public bool RequiredEntrypointMethodFound { get; }

    public IReadOnlyList<BepInExPluginLifecycleMethodSnapshot> LifecycleMethods { get; }

    public int LifecycleMethodCount { get; }

    public int LifecycleMethodReadyCount { get; }

    public int LifecycleMethodIssueCount { get; }

    public bool Ready { get; }

    public bool RuntimeExecutionEnabled { get; }

    public bool ExecutionGateOpen { get; }

    public bool ExecutionGateBlocked { get; }

    public string Status { get; }

    public string IssueCode { get; }

    public string Detail { get; }

    /// <summary>
    /// Case-insensitive match on "CHECK"; the unavailable placeholder uses "INFO" and never counts.
    /// </summary>
    public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a plan where every flag is false, depth and counts are zero, base kind is "unknown"
    /// and the lifecycle list is empty. It keeps the caller's type name, issue code and detail, and
    /// status "INFO" keeps it out of Issue.
    /// </summary>
    internal static BepInExPluginExecutionPlanSnapshot CreateUnavailable(string pluginTypeName, string issueCode, string detail)
    {
        return new BepInExPluginExecutionPlanSnapshot(
            pluginTypeName,
            false,
            false,
            false,
            "",
            "unknown",
            false,
            false,
            "",
            0,
            false,
            "",
            "",
            "",
            "",
            false,
            false,
            false,
            false,
            false,
            0,
            "",
            false,
            Array.Empty<BepInExPluginLifecycleMethodSnapshot>(),
            false,
            false,
            false,
            false,
            "INFO",
            issueCode,
            detail);
    }
}

/// <summary>
/// Sanitized lifecycle method association for one plugin type. This object
/// never invokes the method.
/// </summary>
public sealed class BepInExPluginLifecycleMethodSnapshot
{
    /// <summary>
    /// Describes one lifecycle method as data only; readiness and status are supplied by the
    /// caller, not worked out from the other flags.
    /// </summary>
    internal BepInExPluginLifecycleMethodSnapshot(
        string methodName,
        string methodKind,
        bool methodFound,
        bool methodStatic,
        bool methodPublic,
        int methodParameterCount,
        bool ready,
        string status,
        string issueCode,
        string detail)
    {
        MethodName = methodName ?? "";
        MethodKind = methodKind ?? "";
        MethodFound = methodFound;
        MethodStatic = methodStatic;
        MethodPublic = methodPublic;
        // A negative parameter count is clamped to 0.
        MethodParameterCount = Math.Max(0, methodParameterCount);
        Ready = ready;
        Status = status ?? "";
        IssueCode = issueCode ?? "";
        Detail = detail ?? "";
    }

    public int Schema => 1;

    public string MethodName { get; }

    public string MethodKind { get; }

    public bool MethodFound { get; }

    public bool MethodStatic { get; }

    public bool MethodPublic { get; }

    public int MethodParameterCount { get; }

    public bool Ready { get; }

    public string Status { get; }

    public string IssueCode { get; }

    public string Detail { get; }

    /// <summary>
    /// Same "CHECK" rule as the other records; the execution plan's issue count reads this.
    /// </summary>
    public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Sanitized assembly-reference association. Resolution is diagnostic only: no
/// plugin assembly is loaded and no plugin method is invoked.
/// </summary>
public sealed class BepInExPluginAssemblyReferenceSnapshot
{
    /// <summary>
    /// Describes one reference and how it was or was not resolved. All strings default to "" and
    /// nothing is validated.
    /// </summary>
    internal BepInExPluginAssemblyReferenceSnapshot(
        string assemblyName,
        string requiredVersion,
        bool resolved,
        string source,
        string resolvedVersion,
        string resolvedPath,
        string detail)
    {
        AssemblyName = assemblyName ?? "";
        RequiredVersion = requiredVersion ?? "";
        Resolved = resolved;
        Source = source ?? "";
        ResolvedVersion = resolvedVersion ?? "";
        ResolvedPath = resolvedPath ?? "";
        Detail = detail ?? "";
    }

    public int Schema => 1;

    public string AssemblyName { get; }

    public string RequiredVersion { get; }

    public bool Resolved { get; }

    public string Source { get; }

    public string ResolvedVersion { get; }

    public string ResolvedPath { get; }

    public string Detail { get; }

    /// <summary>
    /// Unlike the other records, Issue comes from Resolved because this record has no Status. The
    /// candidate's FirstUnresolvedAssemblyReference selects on the same condition.
    /// </summary>
    public bool Issue => !Resolved;
}

/// <summary>
/// Sanitized invocation-preflight stage.
/// </summary>
public sealed class BepInExPluginInvocationPipelineStageSnapshot
{
    /// <summary>
    /// One stage in an invocation preflight pipeline; the preflight record derives its stage counts
    /// from these flags.
    /// </summary>
    internal BepInExPluginInvocationPipelineStageSnapshot(
        int sequenceNumber,
        string stageName,
        string stageKind,
        bool required,
        bool gateOpen,
        bool gateBlocked,
        bool completed,
        string isolationBoundary,
        string status,
        string issueCode,
        string detail)
    {
        // A negative sequence number is clamped to 0, so several stages can share 0.
        SequenceNumber = Math.Max(0, sequenceNumber);
        StageName = stageName ?? "";
        StageKind = stageKind ?? "";
        Required = required;
        GateOpen = gateOpen;
        GateBlocked = gateBlocked;
        Completed = completed;
        IsolationBoundary = isolationBoundary ?? "";
        Status = status ?? "";
        IssueCode = issueCode ?? "";
        Detail = detail ?? "";
    }

    public int Schema => 1;

    public int SequenceNumber { get; }

    public string StageName { get; }

    public string StageKind { get; }

    public bool Required { get; }

    public bool GateOpen { get; }

    public bool GateBlocked { get; }

    public bool Completed { get; }

    public string IsolationBoundary { get; }

    public string Status { get; }

    public string IssueCode { get; }

    public string Detail { get; }

    /// <summary>
    /// Case-insensitive "CHECK" match; independent of GateBlocked, which the preflight counts
    /// separately.
    /// </summary>
    public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Sanitized diagnostic record for an invocation stage attempt. The record
/// itself does not load, instantiate or invoke anything.
/// </summary>
public sealed class BepInExPluginInvocationStageAttemptSnapshot
{
    /// <summary>
    /// Records one stage attempt as flags and a reason code. No consistency is enforced, so
    /// StageCompleted can be true while StageExecutionStarted is false if the caller passes that.
    /// </summary>
    internal BepInExPluginInvocationStageAttemptSnapshot(
        int sequenceNumber,
        string stageName,
        string stageKind,
        bool required,
        bool attemptRecorded,
        bool stageExecutionStarted,
        bool stageCompleted,
        bool gateOpen,
        bool gateBlocked,
        bool failureIsolated,
        string isolationBoundary,
        string status,
        string reasonCode,
        string detail)
    {
        // A negative sequence number is clamped to 0.
        SequenceNumber = Math.Max(0, sequenceNumber);
        StageName = stageName ?? "";
        StageKind = stageKind ?? "";
        Required = required;
        AttemptRecorded = attemptRecorded;
        StageExecutionStarted = stageExecutionStarted;
        StageCompleted = stageCompleted;
        GateOpen = gateOpen;
        GateBlocked = gateBlocked;
        FailureIsolated = failureIsolated;
        IsolationBoundary = isolationBoundary ?? "";
        Status = status ?? "";
        ReasonCode = reasonCode ?? "";
        Detail = detail ?? "";
    }

    public int Schema => 1;

    public int SequenceNumber { get; }

    public string StageName { get; }

    public string StageKind { get; }

    public bool Required { get; }

    public bool AttemptRecorded { get; }

    public bool StageExecutionStarted { get; }

    public bool StageCompleted { get; }

    public bool GateOpen { get; }

    public bool GateBlocked { get; }

    public bool FailureIsolated { get; }

    public string IsolationBoundary { get; }

    public string Status { get; }

    public string ReasonCode { get; }

    public string Detail { get; }

    /// <summary>
    /// Case-insensitive "CHECK" match on Status; ReasonCode plays no part.
    /// </summary>
    public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Sanitized activation-policy decision recording which load and invocation
/// steps are required, allowed or blocked.
/// </summary>
public sealed class BepInExPluginActivationPolicySnapshot
{
    /// <summary>
    /// Stores each required, allowed and blocked flag exactly as passed. Nothing here checks that a
    /// step marked allowed is not also marked blocked.
    /// </summary>
    internal BepInExPluginActivationPolicySnapshot(
        bool available,
        bool policyEvaluated,
        bool candidateReady,
        bool executionPlanReady,
        bool runtimePluginLoadingEnabled,
        bool assemblyLoadRequired,
        bool constructorInvocationRequired,
        bool loadInvocationRequired,
        bool assemblyLoadAllowed,
        bool constructorInvocationAllowed,
        bool loadInvocationAllowed,
        bool realPluginExecutionAllowed,
        bool assemblyLoadBlocked,
        bool constructorInvocationBlocked,
        bool loadInvocationBlocked,
        bool staticConstructorFound,
        bool moduleInitializerFound,
        int moduleInitializerCount,
        string assemblyLoadBlockReasonCode,
        string constructorInvocationBlockReasonCode,
        string loadInvocationBlockReasonCode,
        string sideEffectRisk,
        string status,
        string issueCode,
        string detail)
    {
        Available = available;
        PolicyEvaluated = policyEvaluated;
        CandidateReady = candidateReady;
        ExecutionPlanReady = executionPlanReady;
        RuntimePluginLoadingEnabled = runtimePluginLoadingEnabled;
        AssemblyLoadRequired = assemblyLoadRequired;
        ConstructorInvocationRequired = constructorInvocationRequired;
        LoadInvocationRequired = loadInvocationRequired;
        AssemblyLoadAllowed = assemblyLoadAllowed;
        ConstructorInvocationAllowed = constructorInvocationAllowed;
        LoadInvocationAllowed = loadInvocationAllowed;
        RealPluginExecutionAllowed = realPluginExecutionAllowed;
        AssemblyLoadBlocked = assemblyLoadBlocked;
        ConstructorInvocationBlocked = constructorInvocationBlocked;
        LoadInvocationBlocked = loadInvocationBlocked;
        StaticConstructorFound = staticConstructorFound;
        ModuleInitializerFound = moduleInitializerFound;
        // A negative count is clamped to 0.
        ModuleInitializerCount = Math.Max(0, moduleInitializerCount);
        AssemblyLoadBlockReasonCode = assemblyLoadBlockReasonCode ?? "";
        ConstructorInvocationBlockReasonCode = constructorInvocationBlockReasonCode ?? "";
        LoadInvocationBlockReasonCode = loadInvocationBlockReasonCode ?? "";
        SideEffectRisk = sideEffectRisk ?? "";
        Status = status ?? "";
        IssueCode = issueCode ?? "";
        Detail = detail ?? "";
    }

    public int Schema => 1;

    public bool Available { get; }

    public bool PolicyEvaluated { get; }

    public bool CandidateReady { get; }

    public bool ExecutionPlanReady { get; }

    public bool RuntimePluginLoadingEnabled { get; }

    public bool AssemblyLoadRequired { get; }

    public bool ConstructorInvocationRequired { get; }

    public bool LoadInvocationRequired { get; }

    public bool AssemblyLoadAllowed { get; }

    public bool ConstructorInvocationAllowed { get; }

    public bool LoadInvocationAllowed { get; }

    public bool RealPluginExecutionAllowed { get; }

    public bool AssemblyLoadBlocked { get; }

    public bool ConstructorInvocationBlocked { get; }

    public bool LoadInvocationBlocked { get; }

    public bool StaticConstructorFound { get; }

    public bool ModuleInitializerFound { get; }

    public int ModuleInitializerCount { get; }

    public string AssemblyLoadBlockReasonCode { get; }

    public string ConstructorInvocationBlockReasonCode { get; }

    public string LoadInvocationBlockReasonCode { get; }

    public string SideEffectRisk { get; }

    public string Status { get; }

    public string IssueCode { get; }

    public string Detail { get; }

    public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a policy with every flag false and count zero. The caller's issue code is reused for
    /// all three block reason codes as well as IssueCode, so each step reports why it was not
    /// evaluated. Side-effect risk is "unavailable" and status "INFO".
    /// </summary>
    internal static BepInExPluginActivationPolicySnapshot CreateUnavailable(string issueCode, string detail)
    {
        return new BepInExPluginActivationPolicySnapshot(
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            0,
            issueCode,
            issueCode,
            issueCode,
            "unavailable",
            "INFO",
            issueCode,
            detail);
    }
}

/// <summary>
/// Sanitized preflight metadata for a BepInEx plugin invocation.
/// </summary>
public sealed class BepInExPluginInvocationPreflightSnapshot
{
    /// <summary>
    /// Stores the preflight inputs and derives the stage counts and the first blocked stage from
    /// the pipeline list.
    /// </summary>
    internal BepInExPluginInvocationPreflightSnapshot(
        bool available,
        bool preflightReady,
        string pluginId,
        string assemblyPath,
        string pluginTypeName,
        string pluginBaseKind,
        string invocationKind,
        string entrypointMethodName,
        bool assemblyLoadRequired,
        bool instanceCreationRequired,
        bool methodInvocationRequired,
        IReadOnlyList<BepInExPluginInvocationPipelineStageSnapshot> invocationPipelineStages,
        bool runtimeExecutionEnabled,
        bool invocationGateOpen,
        bool invocationGateBlocked,
        string isolationBoundary,
        BepInExPluginActivationPolicySnapshot activationPolicy,
        string status,
        string issueCode,
        string detail)
    {
        Available = available;
        PreflightReady = preflightReady;
        PluginId = pluginId ?? "";
        AssemblyPath = assemblyPath ?? "";
        PluginTypeName = pluginTypeName ?? "";
        PluginBaseKind = pluginBaseKind ?? "";
        InvocationKind = invocationKind ?? "";
        EntrypointMethodName = entrypointMethodName ?? "";
        AssemblyLoadRequired = assemblyLoadRequired;
        InstanceCreationRequired = instanceCreationRequired;
        MethodInvocationRequired = methodInvocationRequired;
        // Null becomes an empty array, so every derived count is 0 and
        // FirstBlockedInvocationPipelineStage is null.
        InvocationPipelineStages = invocationPipelineStages ?? Array.Empty<BepInExPluginInvocationPipelineStageSnapshot>();
        // The total counts every slot, nulls included, while the filtered counts skip nulls. The
        // filters are independent: a stage with both GateOpen and GateBlocked set adds to both the
        // open and the blocked count.
        InvocationPipelineStageCount = InvocationPipelineStages.Count;
        RequiredInvocationPipelineStageCount = InvocationPipelineStages.Count(stage => stage != null && stage.Required);
        OpenInvocationPipelineStageCount = InvocationPipelineStages.Count(stage => stage != null && stage.GateOpen);
        BlockedInvocationPipelineStageCount = InvocationPipelineStages.Count(stage => stage != null && stage.GateBlocked);
        CompletedInvocationPipelineStageCount = InvocationPipelineStages.Count(stage => stage != null && stage.Completed);
        // Takes the first blocked stage in list order, not the lowest SequenceNumber; null when
        // none is blocked.
        FirstBlockedInvocationPipelineStage = InvocationPipelineStages.FirstOrDefault(stage => stage != null && stage.GateBlocked);
        RuntimeExecutionEnabled = runtimeExecutionEnabled;
        InvocationGateOpen = invocationGateOpen;
        InvocationGateBlocked = invocationGateBlocked;
        IsolationBoundary = isolationBoundary ?? "";
        // When no policy is given, the fallback carries issue code "activation-policy-unavailable"
        // into all of its block reason codes.
        ActivationPolicy = activationPolicy ?? BepInExPluginActivationPolicySnapshot.CreateUnavailable(
            "activation-policy-unavailable",
            "BepInEx plugin activation policy was not available for this invocation preflight.");
        Status = status ?? "";
        IssueCode = issueCode ?? "";
        Detail = detail ?? "";
    }

    public int Schema => 1;

    public bool Available { get; }

    public bool PreflightReady { get; }

    public string PluginId { get; }

    public string AssemblyPath { get; }

    public string PluginTypeName { get; }

    public string PluginBaseKind { get; }

    public string InvocationKind { get; }

    public string EntrypointMethodName { get; }

    public bool AssemblyLoadRequired { get; }

    public bool InstanceCreationRequired { get; }

    public bool MethodInvocationRequired { get; }

    public IReadOnlyList<BepInExPluginInvocationPipelineStageSnapshot> InvocationPipelineStages { get; }

    public int InvocationPipelineStageCount { get; }

    public int RequiredInvocationPipelineStageCount { get; }

    public int OpenInvocationPipelineStageCount { get; }

    public int BlockedInvocationPipelineStageCount { get; }

    public int CompletedInvocationPipelineStageCount { get; }

    public BepInExPluginInvocationPipelineStageSnapshot FirstBlockedInvocationPipelineStage { get; }

    public bool RuntimeExecutionEnabled { get; }

    public bool InvocationGateOpen { get; }

    public bool InvocationGateBlocked { get; }

    public string IsolationBoundary { get; }

    /// <summary>
    /// Never null: a missing policy is replaced by the unavailable placeholder.
    /// </summary>
    public BepInExPluginActivationPolicySnapshot ActivationPolicy { get; }

    public string Status { get; }

    public string IssueCode { get; }

    public string Detail { get; }

    public bool Issue => string.Equals(Status, "CHECK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a preflight that is not available or ready, has no stages, base kind "unknown" and
    /// invocation kind "unavailable". Unlike its other flags, InvocationGateBlocked is true while
    /// InvocationGateOpen stays false. The nested policy gets the same issue code and detail, and
    /// status "INFO" keeps both records out of Issue.
    /// </summary>
    internal static BepInExPluginInvocationPreflightSnapshot CreateUnavailable(string issueCode, string detail)
    {
        return new BepInExPluginInvocationPreflightSnapshot(
            false,
            false,
            "",
            "",
            "",
            "unknown",
            "unavailable",
            "",
            false,
            false,
            false,
            Array.Empty<BepInExPluginInvocationPipelineStageSnapshot>(),
            false,
            false,
            true,
            "openacai.metadata-gate",
            BepInExPluginActivationPolicySnapshot.CreateUnavailable(issueCode, detail),
            "INFO",
            issueCode,
            detail);
    }
}
