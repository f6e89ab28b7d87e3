/*
 * Data holders for an app's Identifier, Arn, AppType and optional Expiry, plus CsrKey and SnsKey
 * key material held as strings and certificate bytes. None of these types has any behaviour.
 */
using System;

namespace Velvobex.Portable.Models.AppStore
{
  public class AppIdentifier
  {
    public string Identifier { get; set; }
    public string Arn { get; set; }
    public CsrKey CsrKey { get; set; }
    public SnsKey SnsKey { get; set; }
    public AppType AppType { get; set; }
    public DateTime? Expiry { get; set; }
  }

  public class CsrKey
  {
    public string Csr { get; set; }
    public string PrivateKey { get; set; }
  }

  public class SnsKey
  {
    public byte[] Certificate { get; set; }
    public string PublicKey { get; set; }
    public string PrivateKey { get; set; }
  }

}
