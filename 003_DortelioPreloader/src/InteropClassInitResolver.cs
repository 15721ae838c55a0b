/*
 * Fills Il2CppInterop's internal ClassInit delegate field with a delegate over a native
 * GameAssembly function, but only after a chain of checks, each of which throws
 * NotSupportedException on a mismatch. TryInstall runs at most once per process. It checks the OS,
 * the architecture and the Unity version, then fingerprints the loaded interop assembly by
 * assembly version, module version id and SHA-256 file hash, and locates the target field by
 * reflection through FindClassInitField. Next it finds the loaded GameAssembly.dll at the given
 * path, checks its image size and file hash, confirms that an export sits at a fixed offset, and
 * hashes code bytes at three offsets through ReadValidatedCode. It then follows a relative call
 * inside the first block to the address it installs; any failure is logged and leaves the field
 * unchanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Startup;

namespace Dortelio.Preloader;

/// <summary>
/// Installs the Class::Init routine reached from a pinned native export rather than executing Il2CppInterop's broad signature scan.
/// The loaded interop runtime, GameAssembly image, and inspected native code bytes must match before use.
/// </summary>
internal static class InteropClassInitResolver
{
    /// <summary>
    /// Expected uppercase SHA-256 hex digests of the interop runtime file. Each constant from here
    /// down to the one above GameAssemblyHash is accepted only together with the module version id
    /// it is paired with in TryInstall's check. A file whose digest is listed still fails if its
    /// module version id belongs to another pair, and adding a build means adding both a constant
    /// and a pair.
    /// </summary>
    private const string RuntimeHash = "4E2D8D90E2E478B8A565CF3590048DDFE55F4AF4501BF34F40FC85431773DDBC";
    private const string ValueTypeRuntimeHash = "440B875ED85CF0C17717A0BAFCDBBD84EAAB117CE1810F5A4C9C1D0077FBD835";
    private const string CompositeValueRuntimeHash = "A224108AFDC8101EC2D49626DA4CE5769BED05C57E7B1D5D8A108AE0363D0F12";
    private const string CallbackReferenceRuntimeHash = "C48B3C234DA2840686335B23C40B63760009EA843923F335A88D3EF266D725D7";
    private const string NativeValueReferenceRuntimeHash = "558737EBA1A09B5A772B32FC141558867965D613B1D9C7AED7DB8E22080AEFA5";
    private const string NativeValueAbiRuntimeHash = "F79F678A6E473C5686529B39A1706EEAAEA4EE9E47DE25CDD9A2840DCA12CEA2";
    private const string NativeJobInvokerRuntimeHash = "49ACB1906CF244AC4356006772812C091F3CD95E7BAC3D6D9F2B9BD14051933E";
    private const string NativeJobBridgeRuntimeHash = "F2041B0BAA43D772C87EC2790B98ADA83D732BA91B9FA800C4168CCA8F8C93AE";
    private const string NativeJobReflectionRuntimeHash = "F0A4C6DA4240E0FDB7B25CB6D9CD4830EB15A3100E4EED4B585D437F7308C790";
    private const string NativeSharedMemoryRuntimeHash = "8E03A0A21529AA3A8AB9AC2551F4C37FB1E8EC6A540513E77CB616DC63A35F38";
    private const string NativeSharedStaticRuntimeHash = "6719CAFD77AF03321E748CB738307B0A3A8D9053607309F66FA1316F799FA459";
    private const string ManagedJobContextRuntimeHash = "00BDB91823843C483E011DBCF4B7BD3FCC60B85FCEB792D86FF1C79515863336";
    private const string NativeJobSchedulingRuntimeHash = "EBB000CE9AC39CD9438791B6EAB5BC6B82687CC46430C5B2E5AE7887E9BCF34A";
    private const string NativeJobFailureRuntimeHash = "D7B4D1C61F95846802435DAE54F992CEFD0DD84996604FDE13AE165F91FB250A";
    private const string RestoredJobRunRuntimeHash = "885B130FB934CE99806E58EB141B06D2529B6A61724DAB0DBD66E28DC3A70DBF";
    private const string NativeJobDependencyRuntimeHash = "3A4343256F2AFFA9ED268D65EEA2CEE93223374B6B62C7D9AA98D21E4116481A";
    private const string NativeJobHandleRuntimeHash = "8F0AC0092F648BC3B53B3D12277E92640C8EE0DEAB7AB9815F9DECAE7A3B5603";
    private const string NativeJobObserverRuntimeHash = "1BAC8A0076F86CBC60C9E037DB22DAD207E542966AF5C1264429F5BABCD03944";
    private const string NativeJobAsyncRuntimeHash = "3D9CBDA23C7578A5C2B0FEE47D6941A3706E4E64BD1C1F27606B21572AD9E761";
    private const string NativeArrayPayloadRuntimeHash = "83466211DF0CA76816A37FAD2E43E963B322D0A3FB0DA239A808BAC9069B340E";
    private const string NativeSlicePayloadRuntimeHash = "B1182B02B68B9B6A70F8FA76F5FB5FD7F815AC259916E3F1535EA36F526B74E2";
    private const string NativeReadOnlyPayloadRuntimeHash = "6E556C5540F43C43D87CAEDA5AA2ACB13C2A70FBCDEA0C1420D0C318E4D1FE2D";
    private const string NativeTransformJobRuntimeHash = "387F833C0D3B4AC26B7E46237F587485FBF274A94477A5A95B8A84828E4FD03C";
    private const string NativeParticleJobRuntimeHash = "6E8AA3A80F512E42D6C6728DB2B2A990779203AF37A4A720B45439B150C85232";
    private const string NativeParticleHandleRuntimeHash = "3023B3122A941A94C74C728DF517D0D7701A5939E88168E7C6C3302157E39B7E";
    private const string NativeAnimationCallbackRuntimeHash = "61C37529D549C75FC452EB68D668EDB37879C93F5CA74971703F4F06A655C385";
    private const string NativeAnimationCallRuntimeHash = "623068792D126DC81DDE0B1645BEB23C179F88DACBC8455131335DE22E6BCD9E";
    private const string NativeAnimationOwnershipRuntimeHash = "28F693162DA3017A6C8865140C19654EB0BE22074CCBA5C99E87A66114A70D36";
    private const string NativeAnimationDataRuntimeHash = "32FFB868EFA8605D3C70E8016DCE4F44FD3A39493988B35678E2D53421C8E713";
    private const string NativeAnimationStreamRuntimeHash = "B7F2245180F8572E8A98B2D79924CFB1760250DCF472783DB982241160BA047E";
    private const string NativeAnimationBulkRuntimeHash = "D64FF5729A273ADDE66AB556AA75EAA9A0F1B10D1833416C014B6C3D98E05B73";
    private const string NativeArrayStorageRuntimeHash = "BC83D6893E8D0B491D66DB26152B29B9D72F8023370F146DE94A755B351023A2";
    private const string NativeArrayRoutingRuntimeHash = "DBAAC6C38CD8D1B07943F16DE2F822D324174E7D71E7B59A065CB36275173C2D";
    private const string NativeArrayViewsRuntimeHash = "8CB34A023F413F1CE7114915E350F6AB7140084DA4E86D6BFA96AAFFF2364BA8";
    private const string NativeArrayProxiesRuntimeHash = "46F51A37CAA11957ECF44400369E33810EFBE1C8B44C22361C09EC1360B6F1BA";
    private const string NativeSliceStorageRuntimeHash = "5DBB359498E4C5403660276DB15FC96D56B7D9257FB4465AB6361F069DBE6E35";
    private const string NativeNavigationRuntimeHash = "24513D538AF805D96D2ABF574F7BFD106B6AF3F080175DF138C0CEB2CBA60F87";
    private const string NativeClassPublicationRuntimeHash = "67D9FC5C4B8BC6CF9FE883D5DFA979055DFA3248EAA31132754B9ACCB6E301D9";
    private const string NativeNavMeshDataMethodsRuntimeHash = "4B565C975AE9350320F56A036FCACFFAC0E1E1C262CDB0D57CF0E13F6E125126";
    private const string NativeNavMeshDataMetadataRuntimeHash = "EC6862302A3302FB6A5F3F6CDFA275647BCAB09A2BCA6BD12B7E59D420A3EAA5";
    private const string NativeNavMeshSettingsRuntimeHash = "D3C9E81BDDA29121DD99EE4E7D95D33331A9426A2BA83FB22A3BF1C4F21F9834";
    private const string NativeNavMeshReflectionRuntimeHash = "5AEC1A120275E784901E1BA230CCEEDB9ABA84E24F427808B584E40B0FB75A68";
    private const string NativeNavMeshAttributesRuntimeHash = "0D08463E7DFC7ABBF8EC7BD8010720C7FD13E815DBC518B01090F31987A85D31";
    private const string NativeNavMeshPublicationRuntimeHash = "DD0755710ABF15C4E313A2838F562C67537E9012BE70F4638B38D313A9B0CB4C";
    private const string NativeNavMeshWrappersRuntimeHash = "043B6E7024570A215BDA0623D3A5E53C9CE9BA54D38659715CAEF05CBFB27A40";
    private const string NativeNavMeshSourcesRuntimeHash = "D779D6A3C348C626A77FE62508221AD08BE48462CEE66809C8555621E52B7249";
    private const string NativeNavMeshBuilderRuntimeHash = "3B0B29454AC1F53B56C87E5E7D6A1EFE5AC04588444ED902859C9787337100AF";
    private const string NativeTypeHandleRuntimeHash = "AFA137CFF658DA06A793D100D20AEE2FCA494ACB1D37826824E6DCEA14872E1B";
    private const string NativeNavMeshStringRuntimeHash = "4B4BABFBFFC7922428051FCB212B07855110E0563E0698461E1AB80048A1DB7B";
    private const string NativeNavMeshWritableRuntimeHash = "BDFA86CF25101CADB51B7F3A79045C1F6F9835DEE4073948AD501482A5C4B039";
    private const string NativeAttributeLayoutRuntimeHash = "B25DEFA18364A9717B5A0B6825DB315044F6DFA942977C59F4B88E49D3D8DB32";
    private const string NativeValueTypeClassificationRuntimeHash = "7F2799F820914A97EC2669B1B542015394F49F2897CA2889A36717535115012C";
    private const string NativeNullableAllocationRuntimeHash = "5D41156F857F9E0DFE0C3594697F1D15204DB7577510BE0370D3ED0D7BFA8A78";
    private const string InjectedTargetOwnershipRuntimeHash = "D72E4C62B837D7337A82C2A0DD1AE31BF6F3892AA92EABDAC003448DC5F2D679";
    private const string NativeAudioStateRuntimeHash = "B45AF8E286DD95380A266610B02E9E49BA79DD723949BFBF029BEC5054AAD412";
    private const string NativeAudioConsumptionRuntimeHash = "2E02D846B7ECBD93B38E92B07C63E8C55C07740C715A4EBA75C76C8636A0CA96";
    private const string NativeAudioCallbacksRuntimeHash = "8A49A0C34DB38483758400E247CE3F4BBB88BE93FC8BC762EBCB68625C7BF3A0";
    private const string TripleCallbacksRuntimeHash = "52037FACCDF4F221B1D54E2F86F4557EB5913A819F0FD4F50D0433AA9F254F0A";
    private const string QueryProjectionRuntimeHash = "DF0E9A3099D39964B16BB762FEE69E9085E592FE07A3B5103722C0265A96BD41";
    private const string ScreenDisplayRuntimeHash = "219C42E4FF4BC79EFAAB21C705B9E6AD8AA777CDAFF69D60B41CECE69832092B";
    private const string ParticleTriggerRuntimeHash = "0C4BA3F636F9C8B2327386FB6A0D2250EB66CCD4F3C7A98018737F178ED535FB";
    private const string ScreenLayoutRuntimeHash = "7A7782BBF0F1A1B39A5D9108748AEAF34F0820EBFB50C29B2266024B6C5D4F1F";
    private const string ShaderWarmupRuntimeHash = "AB55D5DCB241CA4810A594A3653D4D6424261E3F00152EB2327CAA13F63821E1";
    private const string EventDebuggerStateRuntimeHash = "FD2B2409CFD83BA0AD505261FFF43DA391104993BE4676FE821AB6ABDDDF979B";
    private const string EventDebuggerTraceRuntimeHash = "171B0E962E0EC4FDDB61D78952611301C1DEADFD464CCD99B5BBE262C7A60721";
    private const string EventDebuggerFieldsRuntimeHash = "25C9889921AE0ADF04320FBFAE081748708BDBB26359B2CE22D78D26DF89F889";
    private const string Net11RuntimeHash = "0AA211B006FEC94F660E5E4B938E4743E74DD25B1A5A04C3C161EFF8DE32E92D";
    private const string EventReplayRuntimeHash = "E7E33FA6AB62DB318804E11AA4865D787F2C296DD9343CBC001855C9772FC27B";
    private const string StyleEnumRuntimeHash = "EB8E3AC715FA0981E0C257D2BA85BD96F048AB8A3DF2CB13A36B8D6A9321ADBB";
    private const string ComparisonCallbacksRuntimeHash = "E12D53A8833EDB34EEA47F55479BFE4C80F3276C64E5E5A18F4319DF910140AD";
    private const string ScalarPairFunctionsRuntimeHash = "521C80005E1FA32FA49335ACDEE042C148B3A012A304AEBE77920F5496216F87";
    private const string Vector3CallbacksRuntimeHash = "6C9351A1DB36C2D9DC8163C41E985D2E763585B73327EAEC71AA32523F441D27";
    private const string SelectorCallbacksRuntimeHash = "15B7022CF81637493433CDF72FD80185F582A2EE1809D23F24942BF4D8A5F675";
    private const string ReferenceFunctionsRuntimeHash = "481F41610AE1DEA45833DEE061BFCA194EC78D6C967C3B004AE43F2D2FC8B36A";
    private const string TransitionAnimationsRuntimeHash = "733CDE0674D0C940247F7722B699043195FD1A52EE0909AA87085A5AA91717DE";
    private const string AggregateFunctionsRuntimeHash = "2576A3C339F472D4168FA56DB3D84638BB12E44FC4B1630DF3A34A246D241BA4";
    private const string AnimationCallbacksRuntimeHash = "4D6EFD138B2AE7F516A91F138A7A4C218B47C81E419FDB59C473A7685E7DD92B";
    private const string StyleValuesReturnRuntimeHash = "C98044D0F27575D94DF9874CAF10131E760353DD4D672BE4C8DC908644D6277D";
    private const string WebFormStateRuntimeHash = "DA644939CF7848CF6B8D003A1817272B17ADC47CD119466998CBB888D5EE631D";
    private const string NativeImageMetadataRuntimeHash = "2DCDE11D837A37D4291651C2A22DA902FA71ACCA46C33A4311A79F13E5504089";
    private const string VfxSpawnerRuntimeHash = "BFE6DEBE82C37AA260FAF7CFFFA4381C2D079FC1FA89C76912914117E87E38B6";
    private const string WebRequestConstructionRuntimeHash = "E60C59A8F2FB02D99983729D3DA1B23F79AF7E5E2FD1A6AF8EB87F273A1AA387";
    private const string OwnedAttributeRuntimeHash = "E9ABACA4F8B74673237B4BD0554969E3E4380776D9ECB76D4DC02F08D062473C";
    private const string WwwCallbacksRuntimeHash = "33810062D6D91248F2BAD985517B3620FAF49C1086C7EB84A9E44148EDF46A96";
    private const string AudioTypeRuntimeHash = "F3C75421CE2613BE97B4E8A06F599190AF3C2CC2BFC52E1EE5B078FC9C96412C";
    private const string MovieTextureRuntimeHash = "C1297324F34B1F04C35400EAAB4B28F54A1FD26759D121A21145423D68983BEC";
    private const string TypeNameLookupRuntimeHash = "A05B6DEF33CE456ED4483E62A1F200EB452AEFB830DD463056D555E818145FA3";
    private const string TypeEnumerationRuntimeHash = "610AD96674BA23ADC704EE4207F86188C7B704841E3DA33F29C56F508FCE6ABA";
    private const string OwnedImageLookupRuntimeHash = "8DDACD2AE355839C5069308362E77B5B79F96DAD9E9E0C6393E9676EB5E45F29";
    private const string WwwGraphRuntimeHash = "DA6BD9B103F723DA0E83AEFB62419AFD7C4E42E4ED17434F5928DB8E805407B7";
    private const string OwnedAssemblyLookupRuntimeHash = "EDECE40351D580F4A1C91212F75046551FC1D76A1698B5A4900DB86572957887";
    private const string GenericArrayElementRuntimeHash = "EF64E1C35BEAC60DDB4078E26EC17CCDE4BAEE34663A832FDB8EF738715C945D";
    private const string GenericMethodSignatureRuntimeHash = "B70443280B1B348AE9ECBAA2C5FDA806064B0BEDB7847B66962B8B65892CCBD5";
    private const string GenericMethodContextRuntimeHash = "D2165A186094283484C9EBE37298D318F4A6CA518DC524D611388B6A61110CE0";
    private const string ArrayConstructionRuntimeHash = "2C41A8814E1B07BDBE1EAA9EF4E241A657D47ED8977C83FDF17503C1EF8F8829";
    private const string StyleEnumDiagnosticsRuntimeHash = "60F64AA0A404C3F081764F1B9788FD7D650451A4E609154268806D94A78B5C77";
    private const string StyleEnumSharedInvokerRuntimeHash = "16C0C62845970E57AB5750B62EA2277593F11AAFAEC1317024DA1D114CD9E64F";
    private const string StyleEnumAbstractSlotsRuntimeHash = "758220254F77EBE1E9054970A6CC58CBC0AC413B0E1E0F8E755D986CBF120CC4";
    /// <summary>
    /// Expected uppercase SHA-256 hex digest of the GameAssembly.dll file on disk, compared against
    /// HashFile on the loaded module's path before any of its memory is read.
    /// </summary>
    private const string GameAssemblyHash = "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B";
    /// <summary>
    /// Offset from the GameAssembly base where the mono_class_instance_size export must resolve,
    /// and where the 26 hashed bytes that hold the relative call begin.
    /// </summary>
    private const int InstanceSizeRva = 0x538740;
    /// <summary>
    /// Offset the decoded relative call must land on; the address base plus this offset is what
    /// gets wrapped in a delegate and installed.
    /// </summary>
    private const int ClassInitRva = 0x508B80;
    /// <summary>
    /// Offset of a 986-byte block that is only hashed as extra evidence; nothing here calls it or
    /// installs it.
    /// </summary>
    private const int ClassInitLockedRva = 0x5087A0;
    /// <summary>
    /// Guard flag: 0 until the first TryInstall call, then 1 for the rest of the process; it is
    /// never reset, even when installation fails.
    /// </summary>
    private static int _attempted;

    /// <summary>
    /// Entry point: gameAssemblyPath must name the same file as the loaded GameAssembly.dll module
    /// after full-path normalisation. Returns nothing; success, a skip and every failure are
    /// reported only through InteropGenerationDiagnostics.
    /// </summary>
    internal static void TryInstall(string gameAssemblyPath)
    {
        // Atomically swaps in 1 and returns if the old value was already 1, so concurrent or
        // repeated calls do nothing. A failed first attempt is therefore never retried.
        if (Interlocked.Exchange(ref _attempted, 1) != 0) return;
        // Every check below throws NotSupportedException on mismatch, which lands in the
        // Info-level handler. Any other exception, such as an IO error while hashing, lands in the
        // Warning-level handler.
        try
        {
            // Short-circuit order means Il2CppInteropRuntime.Instance is only read on Windows x64.
            // The Unity version must equal 2022.2.16 exactly, so a compare on Version with an
            // unset build or revision component would fail.
            if (!OperatingSystem.IsWindows()
                || RuntimeInformation.ProcessArchitecture != Architecture.X64
                || Il2CppInteropRuntime.Instance.UnityVersion != new Version(2022, 2, 16))
                throw new NotSupportedException("Class::Init resolution requires the matched Windows x64 Unity 2022.2.16 runtime.");

            // Uses the assembly that defines IL2CPP as the interop runtime to fingerprint, so the
            // reflection lookups below search the same assembly that was hashed.
            Assembly runtime = typeof(IL2CPP).Assembly;
            // The module version id is compared as one half of each accepted pair below.
            Guid moduleVersion = runtime.ManifestModule.ModuleVersionId;
            // Hashes the file at the assembly's Location on disk, not the image mapped in memory.
            string actualRuntimeHash = HashFile(runtime.Location);
            bool pinned = runtime.GetName().Version == new Version(1, 5, 2, 0)
                        && ((moduleVersion == new Guid("bcd6fc36-3528-449d-9238-f4b40e36b1f4") && actualRuntimeHash == RuntimeHash)
                         || (moduleVersion == new Guid("2090b79e-01fe-4a9d-a7ee-d58c0623de8e") && actualRuntimeHash == ValueTypeRuntimeHash)
                         || (moduleVersion == new Guid("4fe7b8a8-4862-4128-9956-46e03fba7a1f") && actualRuntimeHash == CompositeValueRuntimeHash)
                         || (moduleVersion == new Guid("04d0d078-769b-4ed8-ad39-5abb88c7cb3a") && actualRuntimeHash == CallbackReferenceRuntimeHash)
                         || (moduleVersion == new Guid("5941b90a-b758-463e-a385-4f7d31fa772b") && actualRuntimeHash == NativeValueReferenceRuntimeHash)
                         || (moduleVersion == new Guid("280098ed-31ed-4b69-8807-0e86e68b5958") && actualRuntimeHash == NativeValueAbiRuntimeHash)
                         || (moduleVersion == new Guid("fc87dc01-5ec8-472c-8cbe-a901a81aeb1e") && actualRuntimeHash == NativeJobInvokerRuntimeHash)
                         || (moduleVersion == new Guid("aa39beba-18e9-46ab-a184-f9b2021a7ac2") && actualRuntimeHash == NativeJobBridgeRuntimeHash)
                         || (moduleVersion == new Guid("9ca5b254-cd73-46c9-b9fb-05347680c9d3") && actualRuntimeHash == NativeJobReflectionRuntimeHash)
                         || (moduleVersion == new Guid("1c59e917-4713-47a8-a391-ecdc1792427e") && actualRuntimeHash == NativeSharedMemoryRuntimeHash)
                         || (moduleVersion == new Guid("bdce6d75-cbcd-48b6-a397-241b7f4913ea") && actualRuntimeHash == NativeSharedStaticRuntimeHash)
                         || (moduleVersion == new Guid("3cd877aa-98d0-416f-982c-db6246c23cea") && actualRuntimeHash == ManagedJobContextRuntimeHash)
                         || (moduleVersion == new Guid("f621049f-cb0a-428c-922d-6532568745c6") && actualRuntimeHash == NativeJobSchedulingRuntimeHash)
                         || (moduleVersion == new Guid("c048cd62-5394-4cca-8a19-ebb668b2c320") && actualRuntimeHash == NativeJobFailureRuntimeHash)
                         || (moduleVersion == new Guid("82e236e0-fd60-4510-89dc-8d0bd7bacf55") && actualRuntimeHash == RestoredJobRunRuntimeHash)
                         || (moduleVersion == new Guid("666d18fb-468c-4ce7-92bb-aba2999e8a35") && actualRuntimeHash == NativeJobDependencyRuntimeHash)
                         || (moduleVersion == new Guid("81d94a4a-726f-4f8c-813e-fa5bcd9598e0") && actualRuntimeHash == NativeJobHandleRuntimeHash)
                         || (moduleVersion == new Guid("1c2d5191-ed29-4db0-a40e-6598b0b7202d") && actualRuntimeHash == NativeJobObserverRuntimeHash)
                         || (moduleVersion == new Guid("19bd9e9e-dad1-4ff3-a2a5-11a62f4b4f05") && actualRuntimeHash == NativeJobAsyncRuntimeHash)
                         || (moduleVersion == new Guid("b46f3895-4ed3-4533-af71-7a79bfd8d0d9") && actualRuntimeHash == NativeArrayPayloadRuntimeHash)
                         || (moduleVersion == new Guid("0a2dcb62-677d-44f1-808b-fbe1b14b7062") && actualRuntimeHash == NativeSlicePayloadRuntimeHash)
                         || (moduleVersion == new Guid("5d06dbb1-85de-4048-9695-342bf95b43af") && actualRuntimeHash == NativeReadOnlyPayloadRuntimeHash)
                         || (moduleVersion == new Guid("21d05173-290a-4d8c-a88c-cb9845f0bebe") && actualRuntimeHash == NativeTransformJobRuntimeHash)
                         || (moduleVersion == new Guid("8407f858-5ac7-49e2-8669-b6b144ea93a2") && actualRuntimeHash == NativeParticleJobRuntimeHash)
                         || (moduleVersion == new Guid("bea79237-64a7-4dcb-972d-43e09b9299cd") && actualRuntimeHash == NativeParticleHandleRuntimeHash)
                         || (moduleVersion == new Guid("d0dbce4d-4d41-45f5-8cf4-8cd1771a5513") && actualRuntimeHash == NativeAnimationCallbackRuntimeHash)
                         || (moduleVersion == new Guid("5e94a847-906e-4629-a95b-32cb1140d249") && actualRuntimeHash == NativeAnimationCallRuntimeHash)
                         || (moduleVersion == new Guid("9c2cbd4d-b0be-4f88-8f39-55e494e63d95") && actualRuntimeHash == NativeAnimationOwnershipRuntimeHash)
                         || (moduleVersion == new Guid("725145ef-d585-498f-b516-e9ce66296b68") && actualRuntimeHash == NativeAnimationDataRuntimeHash)
                         || (moduleVersion == new Guid("a1e0c513-8224-4035-8c44-753c692dfd3d") && actualRuntimeHash == NativeAnimationStreamRuntimeHash)
                         || (moduleVersion == new Guid("55dfc3ba-f6c3-4c6c-a390-9a3e54be17e1") && actualRuntimeHash == NativeAnimationBulkRuntimeHash)
                         || (moduleVersion == new Guid("e3fed75b-6e84-4451-892d-200838105358") && actualRuntimeHash == NativeArrayStorageRuntimeHash)
                         || (moduleVersion == new Guid("5147d047-c9cc-40c6-a0f9-030e3a01e99a") && actualRuntimeHash == NativeArrayRoutingRuntimeHash)
                         || (moduleVersion == new Guid("ad8415fd-571e-463c-a36c-2c446d28cf93") && actualRuntimeHash == NativeArrayViewsRuntimeHash)
                         || (moduleVersion == new Guid("aae5dc08-03c1-4273-9aab-42d85308792f") && actualRuntimeHash == NativeArrayProxiesRuntimeHash)
                         || (moduleVersion == new Guid("98ae473f-2865-4a59-a916-875dfe5c8c14") && actualRuntimeHash == NativeSliceStorageRuntimeHash)
                         || (moduleVersion == new Guid("a46acf05-978c-4e57-b503-ddd5d8dcf4a3") && actualRuntimeHash == NativeNavigationRuntimeHash)
                         || (moduleVersion == new Guid("f6ac0277-a438-46f7-86f9-aef505b6fce4") && actualRuntimeHash == NativeClassPublicationRuntimeHash)
                         || (moduleVersion == new Guid("3e7ffdd8-a39d-463d-acf8-b5c66f2fb939") && actualRuntimeHash == NativeNavMeshDataMethodsRuntimeHash)
                         || (moduleVersion == new Guid("e8a50844-73d4-40d7-84a4-f0d0998becc6") && actualRuntimeHash == NativeNavMeshDataMetadataRuntimeHash)
                         || (moduleVersion == new Guid("6b6ba33a-c4f8-49c6-b543-d388dd3e5004") && actualRuntimeHash == NativeNavMeshSettingsRuntimeHash)
                         || (moduleVersion == new Guid("70a71cc7-2efb-48b5-8db5-3898f6d10b55") && actualRuntimeHash == NativeNavMeshReflectionRuntimeHash)
                         || (moduleVersion == new Guid("87f48f34-c5d5-4052-a9a9-cedc5aa7c3c5") && actualRuntimeHash == NativeNavMeshAttributesRuntimeHash)
                         || (moduleVersion == new Guid("dbbce48b-a362-4b7a-8b05-5a5d40688ea6") && actualRuntimeHash == NativeNavMeshPublicationRuntimeHash)
                         || (moduleVersion == new Guid("145b7d51-1371-4ab3-ae1b-ec0657ff0573") && actualRuntimeHash == NativeNavMeshWrappersRuntimeHash)
                         || (moduleVersion == new Guid("23440006-5c2e-4ae7-91df-7343dc1842fc") && actualRuntimeHash == NativeNavMeshSourcesRuntimeHash)
                         || (moduleVersion == new Guid("3b755500-dff0-4400-b5ae-ee954655bf19") && actualRuntimeHash == NativeNavMeshBuilderRuntimeHash)
                         || (moduleVersion == new Guid("90747f62-f9a6-4fa6-a509-5a12ea83f79b") && actualRuntimeHash == NativeTypeHandleRuntimeHash)
                         || (moduleVersion == new Guid("0f95ce14-a9a9-403f-8f7e-44cf0fec6af0") && actualRuntimeHash == NativeNavMeshStringRuntimeHash)
                         || (moduleVersion == new Guid("2f4475e6-f635-40af-95d5-e498fa8ea13e") && actualRuntimeHash == NativeNavMeshWritableRuntimeHash)
                         || (moduleVersion == new Guid("9e12174a-fba8-4447-9a2c-cc4c6f84111b") && actualRuntimeHash == NativeAttributeLayoutRuntimeHash)
                         || (moduleVersion == new Guid("b8240b04-4ac2-4c49-9ba1-3a683fa3a275") && actualRuntimeHash == NativeValueTypeClassificationRuntimeHash)
                         || (moduleVersion == new Guid("688c132e-4aa6-4467-80a3-b7621be24ab9") && actualRuntimeHash == NativeNullableAllocationRuntimeHash)
                         || (moduleVersion == new Guid("d640331d-1a22-49e0-abbb-f5c25ab645a0") && actualRuntimeHash == InjectedTargetOwnershipRuntimeHash)
                         || (moduleVersion == new Guid("c19fd91d-8fe2-4dcf-ac3e-860aa62ca4c0") && actualRuntimeHash == NativeAudioStateRuntimeHash)
                         || (moduleVersion == new Guid("6ed789bd-7d2d-48b4-88f1-21ff6c7f6416") && actualRuntimeHash == NativeAudioConsumptionRuntimeHash)
                         || (moduleVersion == new Guid("610d6d4c-08e1-4d58-bac6-3ad5fbdd88ac") && actualRuntimeHash == NativeAudioCallbacksRuntimeHash)
                         || (moduleVersion == new Guid("fcb3acd4-6c97-4788-99e2-41931646ef8c") && actualRuntimeHash == TripleCallbacksRuntimeHash)
                         || (moduleVersion == new Guid("b8e64578-7620-42bb-ae1a-ba5c3716ee50") && actualRuntimeHash == QueryProjectionRuntimeHash)
                         || (moduleVersion == new Guid("78bc97c7-9bbf-47f3-93e8-1a44009f48a1") && actualRuntimeHash == ScreenDisplayRuntimeHash)
                         || (moduleVersion == new Guid("ab0815cf-f1af-4dac-99da-fd85b4bcdb55") && actualRuntimeHash == ParticleTriggerRuntimeHash)
                         || (moduleVersion == new Guid("04209096-8383-4db2-a6c8-2f34f4ea7fda") && actualRuntimeHash == ScreenLayoutRuntimeHash)
                         || (moduleVersion == new Guid("b6328a08-4d89-42e1-9a90-ae31a54a509c") && actualRuntimeHash == ShaderWarmupRuntimeHash)
                         || (moduleVersion == new Guid("551d4888-d666-4e02-8609-8edc6870a1d7") && actualRuntimeHash == EventDebuggerStateRuntimeHash)
                         || (moduleVersion == new Guid("baf5bc7b-af26-4887-87f7-1422d30ebcb7") && actualRuntimeHash == EventDebuggerTraceRuntimeHash)
                         || (moduleVersion == new Guid("472426d9-59d2-4255-8a63-943375631cad") && actualRuntimeHash == EventDebuggerFieldsRuntimeHash)
                         || (moduleVersion == new Guid("d101532a-3ade-4d49-8da7-43b108c8d8d4") && actualRuntimeHash == Net11RuntimeHash)
                         || (moduleVersion == new Guid("834d2948-052a-4d19-9d19-71b0c286147b") && actualRuntimeHash == EventReplayRuntimeHash)
                         || (moduleVersion == new Guid("65058113-6d95-4e80-905a-bb27abdb0146") && actualRuntimeHash == StyleEnumRuntimeHash)
                         || (moduleVersion == new Guid("928e47d2-953c-4c6a-a741-1243d9c898c5") && actualRuntimeHash == ComparisonCallbacksRuntimeHash)
                         || (moduleVersion == new Guid("95556989-2c6c-4d0d-9d94-c6626b1c0ad5") && actualRuntimeHash == ScalarPairFunctionsRuntimeHash)
                         || (moduleVersion == new Guid("31841827-4fea-46f5-a536-68d802e0ecc6") && actualRuntimeHash == Vector3CallbacksRuntimeHash)
                         || (moduleVersion == new Guid("4d0e737b-e1a1-4e22-97ad-0c363c5dc382") && actualRuntimeHash == SelectorCallbacksRuntimeHash)
                         || (moduleVersion == new Guid("b4d124d7-81f1-407e-b07f-1464d564a24b") && actualRuntimeHash == ReferenceFunctionsRuntimeHash)
                         || (moduleVersion == new Guid("cabdc620-fb52-4243-975a-5d19bd391911") && actualRuntimeHash == TransitionAnimationsRuntimeHash)
                         || (moduleVersion == new Guid("39cfb5a3-1d7f-42a9-a963-16af9bc29d93") && actualRuntimeHash == AggregateFunctionsRuntimeHash)
                         || (moduleVersion == new Guid("1c4b61f2-9c7c-4d61-9eba-674bf1f87bcd") && actualRuntimeHash == AnimationCallbacksRuntimeHash)
                         || (moduleVersion == new Guid("950dfeff-8c2e-4517-8d9d-a83d9a54d9b3") && actualRuntimeHash == StyleValuesReturnRuntimeHash)
                         || (moduleVersion == new Guid("cd991c20-2a6d-4ea2-9e9e-fe2d8fbadf41") && actualRuntimeHash == WebFormStateRuntimeHash)
                         || (moduleVersion == new Guid("3c1350e4-4f41-4377-9264-f76eb8caa3b4") && actualRuntimeHash == NativeImageMetadataRuntimeHash)
                         || (moduleVersion == new Guid("a4fba34e-733e-4f09-8b97-03fe14b49081") && actualRuntimeHash == VfxSpawnerRuntimeHash)
                         || (moduleVersion == new Guid("6552ba40-8452-4183-b28b-9956062c0e2e") && actualRuntimeHash == WebRequestConstructionRuntimeHash)
                         || (moduleVersion == new Guid("449a2cbc-5071-424e-a06b-4bb54ec6c47b") && actualRuntimeHash == OwnedAttributeRuntimeHash)
                         || (moduleVersion == new Guid("0bd7ef2e-12b5-414a-b942-762345795081") && actualRuntimeHash == WwwCallbacksRuntimeHash)
                         || (moduleVersion == new Guid("458ee077-cc69-455b-b25e-b0d9058e6eb8") && actualRuntimeHash == AudioTypeRuntimeHash)
                         || (moduleVersion == new Guid("f14872eb-9472-482e-9be0-b6f5b8c6c1f0") && actualRuntimeHash == MovieTextureRuntimeHash)
                         || (moduleVersion == new Guid("ac653d3f-5ae9-4bbf-9cdc-794e2aa15f35") && actualRuntimeHash == TypeNameLookupRuntimeHash)
                         || (moduleVersion == new Guid("07feef7c-042d-4be7-86fd-824292bee25a") && actualRuntimeHash == TypeEnumerationRuntimeHash)
                         || (moduleVersion == new Guid("4568c6a7-dc2e-4683-baa4-8908344200e2") && actualRuntimeHash == OwnedImageLookupRuntimeHash)
                         || (moduleVersion == new Guid("a305c339-e1da-4df9-b907-dcbca25401f1") && actualRuntimeHash == WwwGraphRuntimeHash)
                         || (moduleVersion == new Guid("a5415491-abce-4bbc-a593-c2bdb72e2d3c") && actualRuntimeHash == OwnedAssemblyLookupRuntimeHash)
                         || (moduleVersion == new Guid("6cc777aa-e980-4c4c-bbd3-9416fbea0634") && actualRuntimeHash == GenericArrayElementRuntimeHash)
                         || (moduleVersion == new Guid("31a0ae7a-a5c2-42d9-a1b5-15bd5cbcdbdd") && actualRuntimeHash == GenericMethodSignatureRuntimeHash)
                         || (moduleVersion == new Guid("9b747575-8f64-472b-ae27-c96ce03fa65a") && actualRuntimeHash == GenericMethodContextRuntimeHash)
                         || (moduleVersion == new Guid("0ca30aee-cb8b-433d-8956-dde5c161db69") && actualRuntimeHash == ArrayConstructionRuntimeHash)
                         || (moduleVersion == new Guid("90e01276-56cc-47ef-bec2-59618a86b96a") && actualRuntimeHash == StyleEnumDiagnosticsRuntimeHash)
                         || (moduleVersion == new Guid("e930ce94-b70a-4e5e-83a8-2c7974063ff2") && actualRuntimeHash == StyleEnumSharedInvokerRuntimeHash)
                         || (moduleVersion == new Guid("a52ee7b3-3678-4247-b552-37b6a46f8269") && actualRuntimeHash == StyleEnumAbstractSlotsRuntimeHash));
            // An unrecognised runtime stops here, before any reflection on its internals or any
            // native memory read.
            if (!pinned)
                throw new NotSupportedException("The loaded Il2CppInterop.Runtime does not match the Class::Init adapter.");

            // Resolved before GameAssembly is inspected, so a changed field or delegate contract
            // fails early with NotSupportedException and no native bytes are read.
            FieldInfo target = FindClassInitField(runtime);

            // Both sides are passed through Path.GetFullPath and compared case-insensitively, so a
            // relative or differently cased argument still matches the module's path.
            string expectedPath = Path.GetFullPath(gameAssemblyPath);
            using Process process = Process.GetCurrentProcess();
            using ProcessModule module = process.Modules.Cast<ProcessModule>()
                .SingleOrDefault(candidate =>
                    string.Equals(candidate.ModuleName, "GameAssembly.dll", StringComparison.OrdinalIgnoreCase)
                 && string.Equals(Path.GetFullPath(candidate.FileName), expectedPath, StringComparison.OrdinalIgnoreCase))!;
            // Handles the null case from SingleOrDefault first, then requires the exact mapped
            // image size used by ReadValidatedCode's bounds check, then the file hash. The ||
            // order keeps a null module from being dereferenced.
            if (module == null || module.ModuleMemorySize != 103288832
                || HashFile(module.FileName) != GameAssemblyHash)
                throw new NotSupportedException("The loaded GameAssembly does not match the Class::Init adapter.");

            // On Windows the module base address doubles as the library handle for TryGetExport.
            // The export must exist and resolve exactly to base plus InstanceSizeRva, so the code
            // hashed next is the export itself.
            if (!NativeLibrary.TryGetExport(module.BaseAddress, "mono_class_instance_size", out IntPtr instanceSizeExport)
                || instanceSizeExport != IntPtr.Add(module.BaseAddress, InstanceSizeRva))
                throw new NotSupportedException("The native class-size export does not match the inspected entry.");

            // The returned bytes are kept because they hold the relative call displacement decoded
            // below; the hash check ensures the bytes at offsets 10 to 13 are the expected ones
            // before they are trusted.
            byte[] instanceSize = ReadValidatedCode(module, InstanceSizeRva, 26,
                "9178EFA9CF034BBA21FB6DCB428B76AEF14344E1D60557DC46C959675D436818");
            // Reads a little-endian signed 32-bit displacement starting at byte 10 of the hashed
            // block.
            int relative = BitConverter.ToInt32(instanceSize, 10);
            // x64 relative calls are measured from the end of the call instruction, here byte 14
            // of the export. With the fixed offsets, 0x508B80 − (0x538740 + 14) gives a
            // displacement of −195534, a call backwards in the image.
            IntPtr callTarget = IntPtr.Add(IntPtr.Add(instanceSizeExport, 14), relative);
            // Cross-checks the decoded destination against the fixed ClassInitRva, so the
            // installed address is confirmed two independent ways.
            if (callTarget != IntPtr.Add(module.BaseAddress, ClassInitRva))
                throw new NotSupportedException("The native class-size call no longer targets the inspected Class::Init.");

            // Hashes 94 bytes at the call destination itself; the return value is unused because
            // only the match matters.
            ReadValidatedCode(module, ClassInitRva, 94,
                "68BDE539DA40047FC485AF4A4CA3D16E4207F043E6C063433604797AF370E9DF");
            // Hashes the 986-byte block at ClassInitLockedRva; as above, only the thrown exception
            // on mismatch has an effect.
            ReadValidatedCode(module, ClassInitLockedRva, 986,
                "FFBF54C8CC7A8073A2B13515AACA9FAB5181F5359BA23CB2712AFAA31BF1F99D");

            // A non-null value means the field was already set before this method reached it, so
            // it is left untouched and nothing is overwritten.
            if (target.GetValue(null) != null)
            {
                InteropGenerationDiagnostics.Log(LogLevel.Debug,
                    "Class::Init already has an interop initializer; preserving it.");
                return;
            }

            // Wraps the native address in an instance of the field's own delegate type.
            // FindClassInitField has already proved that type takes one Il2CppClass pointer,
            // returns void and is Cdecl.
            Delegate initializer = Marshal.GetDelegateForFunctionPointer(
                callTarget, target.FieldType);
            // Static field, so the target argument is null; this is the only write the method
            // performs and the last step before the success log.
            target.SetValue(null, initializer);
            InteropGenerationDiagnostics.Log(LogLevel.Info,
                "Resolved Class::Init at GameAssembly+0x508B80 using the matched native export call and code hashes.");
        }
        catch (NotSupportedException exception)
        {
            // Expected outcome for any unmatched build: logged at Info with the failing check's
            // message, and the field stays as it was.
            InteropGenerationDiagnostics.Log(LogLevel.Info,
                $"Direct Class::Init resolution is not available for this build ({exception.Message}); using Il2CppInterop's original resolver.");
        }
        catch (Exception exception)
        {
            // Unexpected failures such as IO, reflection or module enumeration errors are logged
            // at Warning with the full exception, and the field stays as it was.
            InteropGenerationDiagnostics.Log(LogLevel.Warning,
                "Direct Class::Init resolution was not applied; retaining Il2CppInterop's original resolver and fallback.", exception);
        }
    }

    /// <summary>
    /// Returns the static ClassInit field of InjectorHelpers after proving its exact shape, and
    /// throws NotSupportedException if any part differs. The two GetType calls pass throwOnError,
    /// so a missing type throws a load exception instead, which TryInstall logs at Warning.
    /// </summary>
    private static FieldInfo FindClassInitField(Assembly runtime)
    {
        // Looks up the owning type by full name; throwOnError true means a missing type throws
        // here rather than returning null.
        Type owner = runtime.GetType("Il2CppInterop.Runtime.Injection.InjectorHelpers", true)!;
        // Restricting to static, non-public, declared-only members means a field inherited or made
        // public would not be found, and a null result is caught by the check below.
        FieldInfo field = owner.GetField("ClassInit", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)!;
        // The delegate type is expected as a non-public nested type of the same owner; null is
        // handled in the check below.
        Type? native = owner.GetNestedType("d_ClassInit", BindingFlags.NonPublic);
        // Requires a static class (abstract and sealed), a static internal field declared on that
        // class and neither readonly nor const, so SetValue can write it. The field's type must be
        // exactly the nested internal sealed delegate, non-generic and marked Cdecl, to match a
        // native function pointer. The null checks precede the member accesses they guard.
        if (!owner.IsAbstract || !owner.IsSealed
            || field == null || !field.IsStatic || !field.IsAssembly || field.DeclaringType != owner
            || field.IsInitOnly || field.IsLiteral
            || native == null || field.FieldType != native
            || !native.IsNestedAssembly || !native.IsSealed || native.BaseType != typeof(MulticastDelegate)
            || native.ContainsGenericParameters
            || native.GetCustomAttribute<UnmanagedFunctionPointerAttribute>()?.CallingConvention
                != CallingConvention.Cdecl)
            throw new NotSupportedException("The pinned Class::Init field or native delegate contract changed.");

        // Only the delegate's own public Invoke is inspected; its signature defines what a native
        // call through the field passes.
        MethodInfo? invoke = native.GetMethod("Invoke", BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
        // Null when Invoke is missing; the check below tests invoke first, which is what makes the
        // null-forgiving use of parameters there sound.
        ParameterInfo[]? parameters = invoke?.GetParameters();
        // Resolves the class struct type with throwOnError, so its absence throws rather than
        // yielding null.
        Type classType = runtime.GetType("Il2CppInterop.Runtime.Runtime.Il2CppClass", true)!;
        // Exactly one parameter of type Il2CppClass* and a void return; any other arity or pointer
        // type throws NotSupportedException.
        if (invoke == null || invoke.ReturnType != typeof(void) || parameters!.Length != 1
            || parameters[0].ParameterType != classType.MakePointerType())
            throw new NotSupportedException("Class::Init must take exactly one Il2CppClass pointer and return void.");
        // Only reached once every structural check above has passed.
        return field;
    }

    /// <summary>
    /// Copies length bytes starting at base plus rva from the current process and returns them only
    /// if their SHA-256 matches expectedHash. Otherwise it throws NotSupportedException naming the
    /// offset in hex.
    /// </summary>
    private static byte[] ReadValidatedCode(
        ProcessModule module,
        int rva,
        int length,
        string expectedHash)
    {
        // The check is written as rva > size − length rather than rva + length > size to avoid int
        // overflow. With the checked image size of 103288832 and length 986, the highest accepted
        // rva is 103287846, which keeps the copy inside the mapped image.
        if (rva < 0 || length <= 0 || rva > module.ModuleMemorySize - length)
            throw new NotSupportedException("Class::Init code is outside the loaded GameAssembly image.");

        // A fresh buffer per call, so returned bytes never alias another call's data.
        byte[] actual = new byte[length];
        // Reads directly from the process's own mapped memory, so it reflects the code as loaded
        // rather than the file on disk.
        Marshal.Copy(IntPtr.Add(module.BaseAddress, rva), actual, 0, actual.Length);
        // Convert.ToHexString yields uppercase hex and the != comparison is ordinal, so the
        // expected strings must be uppercase, as all the constants here are.
        if (Convert.ToHexString(SHA256.HashData(actual)) != expectedHash)
            throw new NotSupportedException(
                $"Loaded GameAssembly code at RVA 0x{rva:X} does not match Class::Init evidence.");
        // Returned to callers that decode further fields from the bytes; other callers ignore it.
        return actual;
    }

    /// <summary>
    /// Streams the whole file into SHA-256 and returns the digest as uppercase hex, matching the
    /// form of the RuntimeHash and GameAssemblyHash constants.
    /// </summary>
    private static string HashFile(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // File open or read failures propagate as IO exceptions rather than NotSupportedException,
        // so TryInstall logs them at Warning.
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
