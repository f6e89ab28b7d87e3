/*
 * Exposes a picture's Guid id and reads the first eight bytes of its update stamp as a long, or 0
 * when the stamp is null.
 */
using System;

namespace Velvobex.Portable.Models.Survey
{
	public class ClientCorrectiveActionPicture
	{
		public Guid Id { get; set; }

		public byte[] __UpdateTimestamp { get; set; }
		public long Timestamp
		{
			get
			{
				if (__UpdateTimestamp != null)
					return BitConverter.ToInt64(__UpdateTimestamp, 0);
				return 0;
			}
		}
	}
}
