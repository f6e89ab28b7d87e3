// Stands in for the old Jint 0.9 API (Jint.ITypeResolver); the work is handed to Jint 4.18.0.
using System;

namespace Jint
{
    public interface ITypeResolver
    {
        Type ResolveType(string fullname);
    }
}
