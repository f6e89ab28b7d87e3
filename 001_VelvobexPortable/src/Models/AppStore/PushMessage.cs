/*
 * Plain data for one push message: topic, alert Guid and text.
 */
using System;

namespace Velvobex.Portable.Models.AppStore
{
  public class PushMessage
  {
    public string Topic { get; set; }
    public Guid AlertId { get; set; }
    public string Message { get; set; }
  }
}
