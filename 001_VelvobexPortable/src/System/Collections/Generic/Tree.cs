/*
 * Internal rotation kinds and an internal TreeSet node-visit delegate that returns bool.
 */
namespace System.Collections.Generic
{
    internal enum TreeRotation
    {
        LeftRotation = 1,

        RightRotation = 2,

        RightLeftRotation = 3,

        LeftRightRotation = 4,
    }


    internal delegate bool TreeWalkAction<T>(TreeSet<T>.Node node);
}
