/*
 * Replaces a directory on disk through a sibling staging directory and a JSON intent record, and
 * classifies netstandard 2.1 collection, dictionary and ArraySegment signatures by the runtime
 * storage types they map to. StagedDirectory creates the staging directory, and Promote writes the
 * intent before moving the old destination to a backup and the staging directory into place. If a
 * run is interrupted, Recover reads the intent the next time and restores the backup, completes a
 * first install or keeps what it finds. The lowering classes recognise generic instances from the
 * netstandard 2.1 contract and call each other recursively to accept nested element, value and key
 * types. CanAssign and TryGetBoxContract build on those checks to decide assignability and the
 * interface a struct enumerator is boxed as.
 */
using System.Text.Json;

namespace Dortelio.Preloader;

/// <summary>
/// Lifecycle: the constructor creates StagingPath for the caller to fill, Promote swaps it into the
/// destination once, DeleteBackup may then drop the old copy, and Dispose removes staging that was
/// never promoted. Staging, backup and intent are siblings of the destination, so each move stays
/// within one parent directory.
/// </summary>
internal sealed class StagedDirectory : IDisposable
{
    private readonly string _destination;
    private readonly string _transactionId;
    /// <summary>
    /// Recover derives the same sidecar name from the destination, so one pending record blocks
    /// every new instance for that destination.
    /// </summary>
    private readonly string _intentPath;
    /// <summary>
    /// Both flags are read by Dispose, so it does not delete staging that has been published or
    /// that an intent record may still need.
    /// </summary>
    private bool _promoted;
    private bool _intentWritten;

    /// <summary>
    /// Both names embed the transaction id, so Recover can rebuild them from the intent record
    /// alone.
    /// </summary>
    internal string StagingPath { get; }
    internal string BackupPath { get; }

    internal StagedDirectory(string destination)
    {
        // Trailing separators are trimmed first, so the suffixes below name siblings rather than
        // children: "C:\games\interop\" becomes "C:\games\interop", and staging becomes
        // "C:\games\interop.openacai-staging-<id>".
        _destination = NormalizeDestination(destination);
        string? parent = Path.GetDirectoryName(_destination);
        // A missing destination is allowed here (first install); only an existing link is refused.
        RejectLinkIfPresent(_destination);
        // NormalizeDestination has already rejected roots, so a parent directory exists and the
        // null-forgiving operator holds.
        Directory.CreateDirectory(parent!);
        _intentPath = _destination + ".openacai-replacement.json";
        // A leftover intent means an earlier Promote did not finish. Starting again would write a
        // second record over the first, so the caller must run Recover first.
        if (File.Exists(_intentPath))
        {
            throw new IOException(
                "Recover the pending directory replacement before creating another: " + _intentPath);
        }

        // Format "N" gives 32 hex digits with no hyphens. Recover parses the record with the same
        // exact format.
        _transactionId = Guid.NewGuid().ToString("N");
        StagingPath = _destination + ".openacai-staging-" + _transactionId;
        BackupPath = _destination + ".openacai-backup-" + _transactionId;
        Directory.CreateDirectory(StagingPath);
    }

    /// <summary>
    /// Returns an empty string when no intent exists. Otherwise it rolls the interrupted
    /// transaction back or forward, and it removes the intent only after the destination directory
    /// exists. Leftover staging or backup directories are reported but never deleted.
    /// </summary>
    internal static string Recover(string destination)
    {
        destination = NormalizeDestination(destination);
        string intent = destination + ".openacai-replacement.json";
        if (!File.Exists(intent))
        {
            return "";
        }
        // File.Exists has just succeeded, so RejectLink here fails only for a linked record, not a
        // missing one.
        RejectLink(intent);
        // HadPrevious is marked JsonRequired, so a record missing it throws during deserialization
        // instead of reading as a first install. A literal JSON null yields null and is rejected
        // below.
        var record = JsonSerializer.Deserialize<ReplacementIntent>(File.ReadAllText(intent));
        // The staging and backup names are rebuilt from the parsed Guid rather than the stored
        // string, so only 32 canonical hex digits reach the paths.
        if (record == null || record.Schema != 1 || !Guid.TryParseExact(record.TransactionId, "N", out Guid transaction))
        {
            throw new InvalidDataException(
                "Invalid directory replacement record; files were left untouched: " + intent);
        }
        string staging = destination + ".openacai-staging-" + transaction.ToString("N");
        string backup = destination + ".openacai-backup-" + transaction.ToString("N");
        RejectLinkIfPresent(destination);
        RejectLinkIfPresent(staging);
        RejectLinkIfPresent(backup);
        string result;
        // An existing destination means the staging move completed or the old directory was never
        // moved. It is kept as is, and any backup or staging left beside it is reported below.
        if (Directory.Exists(destination))
        {
            result = "Interrupted replacement already has a destination; retaining it at " + destination;
        }
        else if (record.HadPrevious && Directory.Exists(backup))
        {
            Directory.Move(backup, destination);
            result = "Restored the previous directory after an interrupted replacement: " + destination;
        }
        else if (!record.HadPrevious && Directory.Exists(staging))
        {
            Directory.Move(staging, destination);
            result = "Completed the interrupted first installation: " + destination;
        }
        else
        {
            // Any other combination, such as HadPrevious with neither destination nor backup,
            // throws with the intent left on disk. New StagedDirectory instances for this
            // destination stay blocked until someone resolves it.
            throw new IOException("Cannot recover directory replacement automatically. Files and intent are preserved at " + intent);
        }
        TryRemoveIntent(intent);
        if (Directory.Exists(staging))
        {
            result += "; unpublished staging files retained at " + staging;
        }
        if (Directory.Exists(backup))
        {
            result += "; previous files retained at " + backup;
        }
        InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Info, result);
        return result;
    }

    /// <summary>
    /// Runs at most once per instance. The intent is written before any move, so a crash between
    /// the moves leaves a record Recover can act on.
    /// </summary>
    internal void Promote()
    {
        if (_promoted)
        {
            throw new InvalidOperationException("This directory has already been promoted.");
        }
        // Links are refused before anything is moved, so neither the old directory nor the staging
        // directory is followed through a reparse point.
        RejectLinkIfPresent(_destination);
        bool hadPrevious = Directory.Exists(_destination);
        if (hadPrevious)
        {
            RejectLink(_destination);
        }
        // RejectLink also throws if the staging directory has been removed, because
        // File.GetAttributes fails on a missing path.
        RejectLink(StagingPath);
        WriteIntent(hadPrevious);
        try
        {
            if (hadPrevious)
            {
                Directory.Move(_destination, BackupPath);
            }
            Directory.Move(StagingPath, _destination);
            // _promoted is set before the intent is removed. TryRemoveIntent only logs failures,
            // so a leftover record cannot make the promotion look unfinished to this instance.
            _promoted = true;
            TryRemoveIntent(_intentPath);
        }
        catch (Exception original)
        {
            // Rollback applies only when the old directory reached the backup path and the new one
            // did not reach the destination. The old copy is then moved back.
            if (hadPrevious && !Directory.Exists(_destination) && Directory.Exists(BackupPath))
            {
                try { Directory.Move(BackupPath, _destination); }
                catch (Exception rollback)
                {
                    // Both exceptions are kept, and the intent stays on disk because this throw
                    // happens before the removal below, so Recover can later restore from
                    // BackupPath.
                    throw new AggregateException(
                        "Directory replacement and rollback failed. The previous files are preserved at " + BackupPath,
                        original, rollback);
                }
            }
            // The intent is dropped when a destination is in place (rolled back or newly
            // published) or when there was nothing to lose. Otherwise it is kept for Recover. Once
            // it is gone, Dispose may delete the unpublished staging directory.
            if (Directory.Exists(_destination) || !hadPrevious)
            {
                TryRemoveIntent(_intentPath);
            }
            // A bare throw rethrows the original move failure with its stack intact.
            throw;
        }
    }

    /// <summary>
    /// Does nothing before a successful Promote or when there was no previous directory. A failed
    /// delete is only logged, and the backup stays on disk.
    /// </summary>
    internal void DeleteBackup()
    {
        if (!_promoted || !Directory.Exists(BackupPath))
        {
            return;
        }
        try
        {
            RejectLink(BackupPath);
            Directory.Delete(BackupPath, recursive: true);
        }
        catch (Exception ex)
        {
            InteropGenerationDiagnostics.Log(
                BepInEx.Logging.LogLevel.Warning,
                "Could not remove the previous directory: " + BackupPath,
                ex);
        }
    }

    /// <summary>
    /// The record is written to a temporary file, flushed to disk and then renamed. The intent path
    /// therefore holds either nothing or a complete record.
    /// </summary>
    private void WriteIntent(bool hadPrevious)
    {
        string temporary = _intentPath + ".tmp-" + _transactionId;
        bool created = false;
        try
        {
            // CreateNew fails if the temporary file already exists. The created flag then stays
            // false, so the finally block does not delete a file this call did not make.
            using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                created = true;
                JsonSerializer.Serialize(
                    stream,
                    new ReplacementIntent
                    {
                        Schema = 1,
                        TransactionId = _transactionId,
                        HadPrevious = hadPrevious,
                    });
                stream.Flush(flushToDisk: true);
            }
            // File.Move without overwrite throws if an intent already exists, so a concurrent
            // record is not replaced.
            File.Move(temporary, _intentPath);
            // After a successful rename the temporary file no longer exists, so the finally
            // cleanup is a no-op on this path.
            _intentWritten = true;
        }
        finally
        {
            if (created && File.Exists(temporary))
            {
                try { File.Delete(temporary); }
                catch (Exception ex)
                {
                    InteropGenerationDiagnostics.Log(
                        BepInEx.Logging.LogLevel.Warning,
                        "Could not remove replacement intent temporary file: " + temporary,
                        ex);
                }
            }
        }
    }

    /// <summary>
    /// File.Delete does not throw for a missing file, and any other failure is logged rather than
    /// thrown, so callers can use this on cleanup and error paths.
    /// </summary>
    private static void TryRemoveIntent(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex)
        {
            InteropGenerationDiagnostics.Log(
                BepInEx.Logging.LogLevel.Warning,
                "Could not remove directory replacement intent: " + path,
                ex);
        }
    }

    /// <summary>
    /// Only not-found errors are swallowed. A linked path and other I/O errors still propagate.
    /// </summary>
    private static void RejectLinkIfPresent(string path)
    {
        try { RejectLink(path); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    /// <summary>
    /// Example: "/" or "C:\" keeps its root separator after trimming, and Path.GetDirectoryName
    /// returns null for it, so a root is rejected.
    /// </summary>
    private static string NormalizeDestination(string destination)
    {
        string normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destination));
        if (String.IsNullOrEmpty(Path.GetDirectoryName(normalized)))
        {
            throw new ArgumentException("A filesystem root cannot be replaced.", nameof(destination));
        }
        return normalized;
    }

    /// <summary>
    /// Tests the reparse-point attribute, which .NET reports for symbolic links and Windows
    /// junctions. File.GetAttributes throws for a missing path.
    /// </summary>
    private static void RejectLink(string path)
    {
        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Refusing to move a linked replacement path: " + path);
        }
    }

    /// <summary>
    /// Staging is kept after promotion (it has become the destination), while an intent from this
    /// instance is still on disk (Recover may need it), or when it is already gone. Delete failures
    /// are only logged, so Dispose never throws from the delete.
    /// </summary>
    public void Dispose()
    {
        if (_promoted ||
            (_intentWritten && File.Exists(_intentPath)) ||
            !Directory.Exists(StagingPath))
        {
            return;
        }
        try
        {
            RejectLink(StagingPath);
            Directory.Delete(StagingPath, recursive: true);
        }
        catch (Exception ex)
        {
            InteropGenerationDiagnostics.Log(
                BepInEx.Logging.LogLevel.Warning,
                "Could not remove interop staging directory: " + StagingPath,
                ex);
        }
    }
}

/// <summary>
/// Serialized record read by Recover. Schema and TransactionId are validated there rather than by
/// attributes.
/// </summary>
internal sealed class ReplacementIntent
{
    public int Schema { get; set; }
    public string? TransactionId { get; set; }

    [System.Text.Json.Serialization.JsonRequired]
    public bool HadPrevious { get; set; }
}

/// <summary>
/// Recognises ArraySegment&lt;T&gt; and its Enumerator from the netstandard 2.1 contract when T is
/// a stripped handle, and maps them to the runtime generic definitions.
/// </summary>
internal static class InteropArraySegmentLowering
{
    private static readonly Version ContractVersion = new(2, 1, 0, 0);

    /// <summary>
    /// Compared byte for byte with the public key token of the assembly a type resolves to.
    /// </summary>
    private static readonly byte[] ContractToken =
    {
        0xCC, 0x7B, 0x13, 0xFF, 0xCD, 0x2D, 0xDD, 0x51,
    };

    internal static bool HasSourceContract(AsmResolver.DotNet.ITypeDefOrRef? type)
    {
        // A 2.1 netstandard reference is loader infrastructure, not a game contract. Check the
        // published token rather than accepting a custom implementation with the same names.
        var assembly = type?.Scope?.GetAssembly();
        // A null type, scope or assembly short-circuits to false through the null-conditional
        // chain.
        return assembly?.Name == "netstandard" &&
            assembly.Version == ContractVersion &&
            assembly.GetPublicKeyToken() is { } token &&
            token.AsSpan().SequenceEqual(ContractToken);
    }

    internal static bool TryGetStorage(InteropRewriteContext context,
        AsmResolver.DotNet.Signatures.TypeSignature source,
        out AsmResolver.DotNet.Signatures.TypeSignature? element,
        out Type? runtimeType)
    {
        element = null;
        runtimeType = null;
        // All of these must hold: a value-type generic instance with one argument, declared in the
        // contract assembly, whose argument is a stripped handle as judged by
        // InteropNativeArrayLowering.
        if (source is not AsmResolver.DotNet.Signatures.GenericInstanceTypeSignature instance ||
            !instance.IsValueType ||
            instance.TypeArguments.Count != 1 ||
            !HasSourceContract(instance.GenericType) ||
            !InteropNativeArrayLowering.IsStrippedHandle(context, instance.TypeArguments[0]))
        {
            return false;
        }
        // Nested type names use "/", so the enumerator matches only as a nested type of
        // ArraySegment`1.
        runtimeType = instance.GenericType.FullName switch
        {
            "System.ArraySegment`1" => typeof(ArraySegment<>),
            "System.ArraySegment`1/Enumerator" => typeof(ArraySegment<>.Enumerator),
            _ => null,
        };
        if (runtimeType == null)
        {
            return false;
        }
        element = instance.TypeArguments[0];
        return true;
    }
}

/// <summary>
/// Predicates that combine the vector, collection and dictionary recognisers to decide whether a
/// signature is stored, passed by reference or usable as a collection element.
/// </summary>
internal static class InteropManagedCollectionLowering
{
    internal static bool IsStorage(InteropRewriteContext context,
        AsmResolver.DotNet.Signatures.TypeSignature source)
    {
        return InteropManagedVectorLowering.TryGetElement(context, source, out _) ||
            TryGetStorage(context, source, out _, out _) ||
            InteropManagedDictionaryLowering.TryGetStorage(context, source, out _, out _, out _);
    }

    /// <summary>
    /// Accepts only reference-type runtime shapes: vectors, collection contracts with a class or
    /// interface runtime, and class-shaped dictionary forms. Struct enumerators and KeyValuePair
    /// are excluded.
    /// </summary>
    internal static bool IsReference(InteropRewriteContext context,
        AsmResolver.DotNet.Signatures.TypeSignature source)
    {
        return InteropManagedVectorLowering.TryGetElement(context, source, out _) ||
            TryGetContract(context, source, out _, out _) ||
            (InteropManagedDictionaryLowering.TryGetStorage(context, source, out _, out _, out Type? runtime) &&
                runtime is { IsValueType: false });
    }

    /// <summary>
    /// A null plan is built from the context here. The same null is passed on to the callees, which
    /// build their own when they need one.
    /// </summary>
    internal static bool IsElement(InteropRewriteContext context,
        AsmResolver.DotNet.Signatures.TypeSignature source,
        InteropRestorationPlan? plan = null)
    {
        return InteropNativeArrayLowering.IsStrippedHandle(context, source) ||
            (plan ?? InteropRestorationPlan.For(context)).IsManagedReference(source) ||
            InteropManagedVectorLowering.TryGetElement(context, source, out _, plan) ||
            TryGetStorage(context, source, out _, out _, plan) ||
            InteropManagedDictionaryLowering.TryGetStorage(context, source, out _, out _, out _, plan);
    }

    /// <summary>
    /// Adds value-type definitions the plan marks as managed-only, which are allowed only in
    /// positions that hold values, not stored handles.
    /// </summary>
    private static bool IsElementOrRestoredValue(InteropRewriteContext context,
        AsmResolver.DotNet.Signatures.TypeSignature source,
        InteropRestorationPlan? plan = null)
    {
        return IsElement(context, source, plan) ||
            InteropManagedDictionaryLowering.IsRestoredValue(plan ?? InteropRestorationPlan.For(context), source);
    }

    /// <summary>
    /// Narrows TryGetStorage to reference runtime types (IEnumerable, IEnumerator, Queue, Stack,
    /// List). Both outs are reset when the match was a struct enumerator.
    /// </summary>
    internal static bool TryGetContract(InteropRewriteContext context,
        AsmResolver.DotNet.Signatures.TypeSignature source,
        out AsmResolver.DotNet.Signatures.TypeSignature? element,
        out Type? runtimeType,
        InteropRestorationPlan? plan = null)
    {
        if (TryGetStorage(context, source, out element, out runtimeType, plan) &&
            !runtimeType!.IsValueType)
        {
            return true;
        }
        element = null;
        runtimeType = null;
        return false;
    }

    /// <summary>
    /// Matches one-argument contract collections and checks the element recursively through
    /// IsElement. List&lt;List&lt;X&gt;&gt; is accepted when List&lt;X&gt; is itself storage.
    /// </summary>
    internal static bool TryGetStorage(InteropRewriteContext context,
        AsmResolver.DotNet.Signatures.TypeSignature source,
        out AsmResolver.DotNet.Signatures.TypeSignature? element,
        out Type? runtimeType,
        InteropRestorationPlan? plan = null)
    {
        element = null;
        runtimeType = null;
        if (source is not AsmResolver.DotNet.Signatures.GenericInstanceTypeSignature instance ||
            instance.TypeArguments.Count != 1 ||
            !InteropArraySegmentLowering.HasSourceContract(instance.GenericType))
        {
            return false;
        }
        runtimeType = instance.GenericType.FullName switch
        {
            "System.Collections.Generic.IEnumerable`1" => typeof(IEnumerable<>),
            "System.Collections.Generic.IEnumerator`1" => typeof(IEnumerator<>),
            "System.Collections.Generic.Queue`1" => typeof(Queue<>),
            "System.Collections.Generic.Stack`1" => typeof(Stack<>),
            "System.Collections.Generic.Stack`1/Enumerator" => typeof(Stack<>.Enumerator),
            "System.Collections.Generic.List`1" => typeof(List<>),
            "System.Collections.Generic.List`1+Enumerator" => typeof(List<>.Enumerator),
            _ => null,
        };
        // The value-ness of the signature must agree with the runtime type, so a List`1 signature
        // marked as a value type is rejected.
        if (runtimeType == null || instance.IsValueType != runtimeType.IsValueType)
        {
            return false;
        }
        // The conditional applies to the whole || chain: IEnumerable, IEnumerator and Queue also
        // accept restored value elements, while Stack, List and both enumerators require
        // IsElement.
        bool elementIsValue = runtimeType == typeof(IEnumerable<>) ||
            runtimeType == typeof(IEnumerator<>) ||
            runtimeType == typeof(Queue<>)
            ? IsElementOrRestoredValue(context, instance.TypeArguments[0], plan)
            : IsElement(context, instance.TypeArguments[0], plan);
        if (!elementIsValue)
        {
            // Cleared so a rejected element leaves both outs null, as the other failure paths do.
            runtimeType = null;
            return false;
        }
        element = instance.TypeArguments[0];
        return true;
    }

    internal static bool IsEnumerator(Type? runtimeType)
    {
        // These are structs whose IEnumerator<T> boxes carry MoveNext and Current to the caller.
        return runtimeType == typeof(List<>.Enumerator) || runtimeType == typeof(Stack<>.Enumerator);
    }

    /// <summary>
    /// Finds the reference interface signature a recognised struct is boxed as. There are three
    /// routes: dictionary enumerators, List or Stack enumerators, and native-array or ArraySegment
    /// storage, whose interface is taken from the struct's own declared interfaces.
    /// </summary>
    internal static bool TryGetBoxContract(InteropRewriteContext context,
        AsmResolver.DotNet.Signatures.TypeSignature source,
        out AsmResolver.DotNet.Signatures.TypeSignature? contract)
    {
        contract = null;
        if (source is not AsmResolver.DotNet.Signatures.GenericInstanceTypeSignature @struct ||
            !@struct.IsValueType)
        {
            return false;
        }
        // For a Dictionary`2/Enumerator, TryGetElement yields KeyValuePair<K,V>, so the contract
        // becomes IEnumerator<KeyValuePair<K,V>>. Key and value collection enumerators yield
        // IEnumerator<K> and IEnumerator<V>.
        if (InteropManagedDictionaryLowering.TryGetStorage(context, source, out _, out _, out Type? dictRuntime) &&
            InteropManagedDictionaryLowering.IsEnumerator(dictRuntime!) &&
            InteropManagedDictionaryLowering.TryGetElement(context, source, out var pair) &&
            IsElementOrRestoredValue(context, pair!))
        {
            // The reference is scoped to the struct's own assembly, which HasSourceContract has
            // already tied to the contract assembly.
            var pairReference = new AsmResolver.DotNet.TypeReference(
                @struct.ContextModule,
                @struct.GenericType.Scope!.GetAssembly()!.ToAssemblyReference(),
                "System.Collections.Generic",
                "IEnumerator`1");
            contract = new AsmResolver.DotNet.Signatures.GenericInstanceTypeSignature(
                pairReference,
                isValueType: false,
                pair!);
            return true;
        }
        if (TryGetStorage(context, source, out var enumerated, out var enumeratorRuntime) &&
            IsEnumerator(enumeratorRuntime))
        {
            var reference = new AsmResolver.DotNet.TypeReference(
                @struct.ContextModule,
                @struct.GenericType.Scope!.GetAssembly()!.ToAssemblyReference(),
                "System.Collections.Generic",
                "IEnumerator`1");
            contract = new AsmResolver.DotNet.Signatures.GenericInstanceTypeSignature(
                reference,
                isValueType: false,
                enumerated!);
            return true;
        }
        // The ArraySegment check runs only when the native-array check fails, and it overwrites
        // array and arrayRuntime.
        if (!InteropNativeArrayLowering.TryGetStorage(context, source, out var array, out var arrayRuntime) &&
            !InteropArraySegmentLowering.TryGetStorage(context, source, out array, out arrayRuntime))
        {
            return false;
        }
        var definition = @struct.GenericType.Resolve();
        if (definition == null)
        {
            return false;
        }
        // The patches bind the concrete interface method, so only accept the contract exposed
        // by this exact instantiation. That also excludes same-named user or hidden methods.
        var implemented = arrayRuntime!.GetInterfaces();
        // IEnumerator<> is preferred, so an enumerator struct maps to IEnumerator<T>, while a
        // segment type falls back to IEnumerable<T>.
        var enumerator = implemented.FirstOrDefault(type => type.IsGenericType &&
            type.GetGenericTypeDefinition() == typeof(IEnumerator<>)) ??
            implemented.FirstOrDefault(type => type.IsGenericType &&
                type.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        // arrayRuntime is an open definition, so both sides are generic parameters. The check
        // confirms that the interface enumerates the type's own parameter.
        if (enumerator == null || enumerator.GetGenericArguments()[0] != arrayRuntime.GetGenericArguments()[0])
        {
            return false;
        }
        // The context substitutes the struct's type arguments, so a declared IEnumerable<!0> is
        // turned into IEnumerable<element> before comparison.
        var genericContext = AsmResolver.DotNet.Signatures.GenericContext.FromType(@struct);
        foreach (var implementation in definition.Interfaces)
        {
            var candidate = implementation.Interface!.ToTypeSignature()
                .InstantiateGenericTypes(genericContext);
            if (TryGetContract(context, candidate, out var candidateElement, out var candidateAbi) &&
                candidateAbi == enumerator.GetGenericTypeDefinition() &&
                AsmResolver.DotNet.Signatures.SignatureComparer.Default.Equals(array, candidateElement))
            {
                contract = candidate;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks run in order: vector rules, class-shaped dictionary destinations (exact match only),
    /// then collection contracts. Example: List&lt;A&gt; to IEnumerable&lt;B&gt; succeeds when A
    /// equals B or the plan allows A to be assigned to B.
    /// </summary>
    internal static bool CanAssign(InteropRewriteContext context,
        AsmResolver.DotNet.Signatures.TypeSignature source,
        AsmResolver.DotNet.Signatures.TypeSignature destination)
    {
        if (InteropManagedVectorLowering.CanAssign(context, source, destination))
        {
            return true;
        }
        if (InteropManagedDictionaryLowering.TryGetStorage(context, destination, out _, out _, out Type? destRuntime) &&
            !destRuntime!.IsValueType)
        {
            return AsmResolver.DotNet.Signatures.SignatureComparer.Default.Equals(source, destination);
        }
        if (!TryGetContract(context, destination, out var destinationElement, out var destinationAbi))
        {
            return false;
        }
        // A class-shaped dictionary source fits IEnumerable<KeyValuePair<K,V>> through its
        // KeyValuePair element.
        if (destinationAbi == typeof(IEnumerable<>) &&
            InteropManagedDictionaryLowering.TryGetStorage(context, source, out _, out _, out Type? sourceRuntime) &&
            sourceRuntime is { IsValueType: false } &&
            InteropManagedDictionaryLowering.TryGetElement(context, source, out var pair))
        {
            return AsmResolver.DotNet.Signatures.SignatureComparer.Default.Equals(pair, destinationElement) ||
                InteropRestorationPlan.For(context).CanAssignManagedReference(pair!, destinationElement!);
        }
        if (TryGetContract(context, source, out var sourceElement, out var sourceAbi))
        {
            if (AsmResolver.DotNet.Signatures.SignatureComparer.Default.Equals(source, destination))
            {
                return true;
            }
            // Only widening is allowed: IEnumerable, Stack or List into IEnumerable, or
            // IEnumerator into IEnumerator. Any other contract pair falls through to the vector
            // test below.
            if ((destinationAbi == typeof(IEnumerable<>) &&
                (sourceAbi == typeof(IEnumerable<>) || sourceAbi == typeof(Stack<>) || sourceAbi == typeof(List<>))) ||
                (destinationAbi == typeof(IEnumerator<>) && sourceAbi == typeof(IEnumerator<>)))
            {
                return AsmResolver.DotNet.Signatures.SignatureComparer.Default.Equals(sourceElement, destinationElement) ||
                    InteropRestorationPlan.For(context).CanAssignManagedReference(sourceElement!, destinationElement!);
            }
        }
        // The last route lets a vector source fit an IEnumerable destination when its element is
        // assignable.
        return destinationAbi == typeof(IEnumerable<>) &&
            InteropManagedVectorLowering.TryGetElement(context, source, out var array) &&
            InteropManagedVectorLowering.CanAssignElement(context, array, destinationElement!);
    }
}

/// <summary>
/// Maps the contract's Dictionary`2 family to InteropNativeKeyDictionary forms. The value type must
/// be recognised, and the key must be a string or a reference-type definition known to the context.
/// </summary>
internal static class InteropManagedDictionaryLowering
{
    /// <summary>
    /// Succeeds only for Dictionary`2 itself, not for its nested collections, enumerators or
    /// KeyValuePair.
    /// </summary>
    internal static bool TryGetTypes(InteropRewriteContext context,
        AsmResolver.DotNet.Signatures.TypeSignature source,
        out AsmResolver.DotNet.Signatures.TypeSignature? key,
        out AsmResolver.DotNet.Signatures.TypeSignature? value,
        InteropRestorationPlan? plan = null)
    {
        if (TryGetStorage(context, source, out key, out value, out Type? runtimeType, plan) &&
            runtimeType == typeof(InteropNativeKeyDictionary<,>))
        {
            return true;
        }
        key = null;
        value = null;
        return false;
    }

    internal static bool TryGetStorage(InteropRewriteContext context,
        AsmResolver.DotNet.Signatures.TypeSignature source,
        out AsmResolver.DotNet.Signatures.TypeSignature? key,
        out AsmResolver.DotNet.Signatures.TypeSignature? value,
        out Type? runtimeType,
        InteropRestorationPlan? plan = null)
    {
        key = null;
        value = null;
        runtimeType = null;
        if (source is not AsmResolver.DotNet.Signatures.GenericInstanceTypeSignature instance ||
            instance.TypeArguments.Count != 2 ||
            !InteropArraySegmentLowering.HasSourceContract(instance.GenericType))
        {
            return false;
        }
        Type? runtime = instance.GenericType.FullName switch
        {
            "System.Collections.Generic.Dictionary`2" => typeof(InteropNativeKeyDictionary<,>),
            "System.Collections.Generic.KeyValuePair`2" => typeof(KeyValuePair<,>),
            "System.Collections.Generic.Dictionary`2/Enumerator" => typeof(InteropNativeKeyDictionary<,>.Enumerator),
            "System.Collections.Generic.Dictionary`2/KeyCollection" =>
                typeof(InteropNativeKeyDictionary<,>.KeyCollection),
            "System.Collections.Generic.Dictionary`2/KeyCollection/Enumerator" =>
                typeof(InteropNativeKeyDictionary<,>.KeyCollection.Enumerator),
            "System.Collections.Generic.Dictionary`2/ValueCollection" =>
                typeof(InteropNativeKeyDictionary<,>.ValueCollection),
            "System.Collections.Generic.Dictionary`2/ValueCollection/Enumerator" =>
                typeof(InteropNativeKeyDictionary<,>.ValueCollection.Enumerator),
            _ => null,
        };
        if (runtime == null || instance.IsValueType != runtime.IsValueType)
        {
            return false;
        }
        plan ??= InteropRestorationPlan.For(context);
        var keyType = instance.TypeArguments[0];
        var valueType = instance.TypeArguments[1];
        // Values may be managed references, restored values, vectors, collection storage or nested
        // dictionaries. The last makes Dictionary<string, Dictionary<string, X>> recurse through
        // TryGetTypes.
        if (!plan.IsManagedReference(valueType) && !IsRestoredValue(plan, valueType) &&
            !InteropManagedVectorLowering.TryGetElement(context, valueType, out _, plan) &&
            !InteropManagedCollectionLowering.TryGetStorage(context, valueType, out _, out _, plan) &&
            !TryGetTypes(context, valueType, out _, out _, plan))
        {
            return false;
        }
        // String keys skip the remaining checks. Other keys must be plain, corlib or
        // generic-instance signatures with no open parameters and no native identity rejection
        // from the plan.
        if (!IsStringKey(keyType))
        {
            if (keyType is not AsmResolver.DotNet.Signatures.TypeDefOrRefSignature and
                not AsmResolver.DotNet.Signatures.CorLibTypeSignature and
                not AsmResolver.DotNet.Signatures.GenericInstanceTypeSignature ||
                keyType.FullName == "System.String" ||
                InteropRestoredGenericSupport.ContainsGenericParameter(keyType) ||
                plan.GetNativeIdentityRejection(keyType) != null)
            {
                return false;
            }
            // A generic key is looked up by its generic definition, so only the definition has to
            // be known to the context and be a class.
            var definitionSignature = keyType is AsmResolver.DotNet.Signatures.GenericInstanceTypeSignature generic
                ? generic.GenericType.ToTypeSignature()
                : keyType;
            var definition = context.TryGetTypeByName(
                InteropRestoredTypeSupport.GetAssemblyName(definitionSignature),
                definitionSignature.FullName)?.OriginalType;
            if (definition == null || definition.IsValueType)
            {
                return false;
            }
        }
        // The outs are assigned only here, so every rejection leaves all three null.
        key = keyType;
        value = valueType;
        runtimeType = runtime;
        return true;
    }

    internal static bool IsEnumerator(Type type)
    {
        return type == typeof(InteropNativeKeyDictionary<,>.Enumerator) ||
            type == typeof(InteropNativeKeyDictionary<,>.KeyCollection.Enumerator) ||
            type == typeof(InteropNativeKeyDictionary<,>.ValueCollection.Enumerator);
    }

    /// <summary>
    /// Accepts the corlib string element type, or a System.String reference that resolves to the
    /// contract assembly. A same-named type from elsewhere is not a string key.
    /// </summary>
    internal static bool IsStringKey(AsmResolver.DotNet.Signatures.TypeSignature type)
    {
        return type is AsmResolver.DotNet.Signatures.CorLibTypeSignature
            { ElementType: AsmResolver.PE.DotNet.Metadata.Tables.ElementType.String } ||
            type is AsmResolver.DotNet.Signatures.TypeDefOrRefSignature { FullName: "System.String" } holder &&
                InteropArraySegmentLowering.HasSourceContract(holder.Type);
    }

    internal static bool IsRestoredValue(InteropRestorationPlan plan,
        AsmResolver.DotNet.Signatures.TypeSignature type)
    {
        return type is AsmResolver.DotNet.Signatures.TypeDefOrRefSignature { IsValueType: true } &&
            plan.IsManagedOnlyDefinition(type);
    }

    /// <summary>
    /// Dictionary forms need it when their runtime is a struct (KeyValuePair or an enumerator).
    /// Struct collection storage needs it when its element does:
    /// Stack&lt;KeyValuePair&lt;string,V&gt;&gt;.Enumerator qualifies when V passes the value
    /// checks.
    /// </summary>
    internal static bool NeedsNativeEquality(InteropRewriteContext context,
        AsmResolver.DotNet.Signatures.TypeSignature source)
    {
        if (TryGetStorage(context, source, out _, out _, out Type? runtimeType))
        {
            return runtimeType!.IsValueType;
        }
        return InteropManagedCollectionLowering.TryGetStorage(context, source, out var nested, out Type? nestedRuntime) && nestedRuntime!.IsValueType && NeedsNativeEquality(context, nested!);
    }

    /// <summary>
    /// Yields K for key collections, V for value collections, and KeyValuePair&lt;K,V&gt; for the
    /// dictionary and its enumerator. A bare KeyValuePair matches no branch and returns false.
    /// </summary>
    internal static bool TryGetElement(InteropRewriteContext context,
        AsmResolver.DotNet.Signatures.TypeSignature source,
        out AsmResolver.DotNet.Signatures.TypeSignature? element)
    {
        element = null;
        if (!TryGetStorage(context, source, out var key, out var value, out Type? runtime))
        {
            return false;
        }
        if (runtime == typeof(InteropNativeKeyDictionary<,>.KeyCollection) ||
            runtime == typeof(InteropNativeKeyDictionary<,>.KeyCollection.Enumerator))
        {
            element = key;
        }
        else if (runtime == typeof(InteropNativeKeyDictionary<,>.ValueCollection) ||
            runtime == typeof(InteropNativeKeyDictionary<,>.ValueCollection.Enumerator))
        {
            element = value;
        }
        else if (runtime == typeof(InteropNativeKeyDictionary<,>) ||
            runtime == typeof(InteropNativeKeyDictionary<,>.Enumerator))
        {
            // The cast holds because TryGetStorage succeeds only for generic instance signatures.
            var instance = (AsmResolver.DotNet.Signatures.GenericInstanceTypeSignature)source;
            var pairReference = new AsmResolver.DotNet.TypeReference(
                instance.ContextModule,
                instance.GenericType.Scope!.GetAssembly()!.ToAssemblyReference(),
                "System.Collections.Generic",
                "KeyValuePair`2");
            element = new AsmResolver.DotNet.Signatures.GenericInstanceTypeSignature(
                pairReference, isValueType: true, key!, value!);
        }
        return element != null;
    }
}
