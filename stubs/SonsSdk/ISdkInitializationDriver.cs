// Stand-in for SonsSdk (SonsSdk.ISdkInitializationDriver): the members its Dortelio implementers provide.

namespace SonsSdk;

public partial interface ISdkInitializationDriver
{
    bool InitializationFailed { get; }

    void InitTitleScene();

    void InitDedicatedServer();

    void CompleteEventSetup();

    void ReportInitializationFailure(Exception exception);
}
