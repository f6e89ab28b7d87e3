/*
 * Declares an Api-marked server callback taking a customer, an optional user, a command and
 * request values, and returning a list of dictionaries.
 */
using Velvobex.Portable.Api.Attributes;
using System;
using System.Collections.Generic;

namespace Velvobex.Portable.Services
{
    [Api(true)]
    public interface IServerIntegrationService
    {
        [Api(true)]
        List<IDictionary<string, object>> Callback(Guid customerId, Guid? userId, string command, Dictionary<string, object> request);
    }
}
