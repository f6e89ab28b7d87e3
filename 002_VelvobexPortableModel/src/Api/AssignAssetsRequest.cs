/*
 * Request for assigning assets. It is tagged with the /Asset/AssignAssets route and names
 * AssetChangeStatusResult as its reply type through IReturn. Any Guid field left unset holds
 * Guid.Empty.
 */
using System;
using Velvobex.Portable.Model.Api;

namespace Velvobex.Portable.Model.Api
{
    [Route("/Asset/AssignAssets")]
    public class AssignAssetsRequest : IReturn<Velvobex.Portable.Models.Asset.AssetChangeStatusResult>
    {
        public Guid UserToAssignTo { get; set; }

        public Guid ProjectId { get; set; }

        public Guid BuildingId { get; set; }

        public Guid LevelId { get; set; }
    }
}
