/*
 * Request objects for the customer routes. Every one names a CustomerId and an IOS flag. The image
 * requests add dimensions: a single Size for the two icons, and Width and Height for the splash
 * screen.
 */
using System;
using Velvobex.Portable.Model.Api;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Model.Api
{
    [Route("/Customer/GetAppConfig")]
    public class GetAppConfigRequest : IReturn<Velvobex.Portable.Models.AppConfig>
    {
        public Guid CustomerId { get; set; }

        public bool IOS { get; set; }
    }

    [Route("/Customer/GetAppIcon")]
    public class GetAppIconRequest : IReturn<System.Byte[]>
    {
        public Guid CustomerId { get; set; }

        /// <summary>
        /// No range check is made here; left unset, Size is 0.
        /// </summary>
        public int Size { get; set; }
        public bool IOS { get; set; }
    }

    [Route("/Customer/GetSplashIcon")]
    public class GetSplashIconRequest : IReturn<System.Byte[]>
    {
        public Guid CustomerId { get; set; }

        public int Size { get; set; }
        public bool IOS { get; set; }
    }

    [Route("/Customer/GetSplashScreen")]
    public class GetSplashScreenRequest : IReturn<System.Byte[]>
    {
        public Guid CustomerId { get; set; }

        /// <summary>
        /// Width and Height likewise default to 0 when not set.
        /// </summary>
        public int Width { get; set; }

        public int Height { get; set; }
        public bool IOS { get; set; }
    }
}
