/*
 * Declares how resources are found by id, by title under a nullable parent, or by folder path, and
 * how stored-procedure resources are created and updated. Two of the reads take an
 * IEntityConnection from the caller; the rest take none.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.Database;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Repositories
{
    public interface IGatewayResourceRepository
    {
        string GetDevicePath();
        Guid GetFolderForDevice();
        Guid GetFolder(string path);
        Resource GetResourceById(IEntityConnection connection, Guid resourceId);
        Resource GetResourceForTitle(Guid? parentId, string title);
        IEnumerable<ResourceStub> GetChildren(IEntityConnection connection, Guid? parentId, Guid? customerId);
        Guid CreateStoredProcedure(Guid parentId, string procedureName, string path, DateTime createdDateTime);
        void UpdateResource(Guid resourceId, string contents, DateTime createdDateTime);
    }
}
