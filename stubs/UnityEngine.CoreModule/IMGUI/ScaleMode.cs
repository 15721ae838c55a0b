// Stand-in for UnityEngine.CoreModule (UnityEngine.ScaleMode): how an image fits a rectangle.
namespace UnityEngine;

public enum ScaleMode
{
    StretchToFill = 0,
    ScaleAndCrop = 1,
    ScaleToFit = 2,
}
