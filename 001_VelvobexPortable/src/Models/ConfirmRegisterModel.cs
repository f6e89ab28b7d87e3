/*
 * Groups the activation link id, company pin and activation code used to confirm a registration.
 */
using System;


namespace Velvobex.Portable.Models
{
    public class ConfirmRegisterModel
    {
        public Guid ActivationLinkId { get; set; }
        public string CompanyPin { get; set; }
        public string ActivationCode { get; set; }
    }
}
