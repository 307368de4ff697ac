/*
 * Lets culling code read an object's bounds and set its visibility, which it cannot read back.
 */
using UnityEngine;
namespace Common.Internal
{
    public interface ICullable
    {
        bool IsVisible { set; }
        Bounds Bounds { get; }
    }
}
