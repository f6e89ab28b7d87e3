/*
 * Declares asset operations: assigning assets to users by project, building and level, by filter,
 * or by building; status changes; validation; decommissioning a building; creation, updates,
 * single reads and data-source queries. Most write calls take the customer, the acting user and an
 * authorisation-enabled flag, and every assignment and status call returns an
 * AssetChangeStatusResult.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.Api.Attributes;
using Velvobex.Portable.Database;
using Velvobex.Portable.Models;
using Velvobex.Portable.Models.Asset;

namespace Velvobex.Portable.Services
{
    [Api(true)]
    public interface IAssetService
    {
        [Api(true)]
        Models.Asset.AssetChangeStatusResult AssignAssets(Guid customerId, Guid userId, Guid userToAssignTo, Guid projectId, Guid buildingId,
            Guid levelId);

        /// <summary>
        /// Roles come as a string array next to the user id, and the assign-to user is nullable.
        /// </summary>
        AssetChangeStatusResult ChangeStatus(Guid customerId, bool authorisationEnabled, List<Guid> assetIds,
            AssetStatus requestedStatus, Guid userId, string[] userRoles, Guid? assignToUserId);

        List<AssetValidationError> ValidateAsset(Asset asset);

        string DecommissionAssets(Guid customerId, Guid buildingId, Guid userId);

        void UpdateAssets(Guid customerId, Guid userId, IList<Asset> assets, bool authorisationEnabled, bool isAuthorisationAction);

        void CreateAsset(Guid customerId, Guid userId, Asset asset, bool authorisationEnabled);

        EntityDataSourceResult GetAssets(User user, EntityDataSourceRequest dataSourceRequest, bool addPendingChanges);

        AssetChangeStatusResult AssignFilteredAssetsToUser(Guid customerId, IList<IFilterDescriptor> filter,
            Guid userId, Guid assignToUserId, bool authorisationEnabled, string[] roleNames);

        AssetChangeStatusResult AssignBuildingAssetsToUser(Guid customerId, Guid projectId, Guid buildingId,
            Guid userId, Guid assignToUserId, bool authorisationEnabled, string[] roleNames);

        Asset GetAsset(Guid customerId, Guid assetId);

        /// <summary>
        /// The two overloads take different inputs: one takes a customer, a project and an optional
        /// sub-system type, the other extra field names and a nullable flag.
        /// </summary>
        string GetGroupAssetCompulsoryFlags(Guid customerId, Guid projectId, Guid? subSystemTypeId);

        string GetGroupAssetCompulsoryFlags(string[] extraGroupedAssetFields, bool? extraFields);
    }
}
