/*
 * Declares customer lookups: a feature config for a nullable customer id, a registration switch,
 * and a logo as raw bytes.
 */
using Velvobex.Portable.Models;
using System;

namespace Velvobex.Portable.Repositories
{
    public interface IClientCustomerRepository
    {
        FeatureConfig GetCustomerConfig(Guid? customerId);

        bool RegistrationEnabled();

        byte[] GetCustomerLogo(Guid customerId);
    }
}
