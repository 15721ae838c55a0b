using Vector3 = UnityEngine.Vector3;

namespace Dortelio.Sons;
