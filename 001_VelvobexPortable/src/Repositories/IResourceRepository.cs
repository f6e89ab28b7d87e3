/*
 * Declares resource lookups: a full resource or a stub by id, a stub by path, and a nullable page
 * id by name.
 */
using System;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Repositories
{
    public interface IResourceRepository
    {
        Resource GetResourceForId(Guid resourceId);
        ResourceStub GetResourceStubForId(Guid resourceId);
        ResourceStub GetResourceStubForPath(string path);
        Guid? GetPageId(string pageName);
    }
}
