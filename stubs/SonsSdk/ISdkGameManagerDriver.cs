// Stand-in for SonsSdk (SonsSdk.ISdkGameManagerDriver): the members its Dortelio implementers provide.
using UnityEngine;

namespace SonsSdk;

public partial interface ISdkGameManagerDriver
{
    void Initialize();

    void Create();

    T? GetManager<T>(string managerName) where T : Component;
}
