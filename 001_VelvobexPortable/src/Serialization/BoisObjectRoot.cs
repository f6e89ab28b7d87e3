/*
 * Declares a member-kind enum, a two-argument delegate with variant type parameters, and a
 * value-holder interface.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Velvobex.Portable.Serialization
{
    internal enum EnBoisMemberType { Object = 0, Property = 1, Field = 2 }
    public delegate TResult Function<in T1, in T2, out TResult>(T1 arg1, T2 arg2);

    public interface IBoisHoldValue
    {
        object GetValue();


    }
}
